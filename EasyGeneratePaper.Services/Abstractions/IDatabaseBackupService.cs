namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// 数据库备份服务接口
/// </summary>
public interface IDatabaseBackupService
{
    /// <summary>
    /// 备份数据库到程序根目录下的备份目录
    /// </summary>
    void Backup();
}
