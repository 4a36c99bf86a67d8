namespace EasyGeneratePaper.Services.Common
{
    /// <summary>
    /// 数据库定时备份配置。
    /// </summary>
    public sealed class DatabaseBackupOptions
    {
        /// <summary>
        /// 源数据库文件路径（运行目录下）。
        /// </summary>
        public string SourceDbFilePath { get; set; } = string.Empty;

        /// <summary>
        /// 备份目录（相对运行目录或绝对路径）。
        /// </summary>
        public string BackupDirectoryPath { get; set; } = string.Empty;

        /// <summary>
        /// 最大保留文件个数。
        /// </summary>
        public int MaxBackupCount { get; set; } = 10;

        /// <summary>
        /// 备份文件名前缀。
        /// </summary>
        public string FileNamePrefix { get; set; } = "SoftwareDataBase";
    }
}
