/*
 * Copies the SQLite database to a timestamped file in the backup folder, then trims old copies.
 * Backup checks the source file, creates the folder and asks the SqlSugar client to write the
 * backup. It confirms the file appeared and only then calls PruneOldBackups. Every exception is
 * logged and swallowed, so callers cannot tell success from failure.
 */
using EasyGeneratePaper.Services.Abstractions;
using EasyGeneratePaper.Services.Common;
using Microsoft.Extensions.Logging;
using SqlSugar;

namespace EasyGeneratePaper.Services.Implementations;

/// <summary>数据库备份服务（SQLite：在备份目录下生成带时间戳的 .db 文件）</summary>
public sealed class DatabaseBackupService : IDatabaseBackupService
{
    private readonly ISqlSugarClient _client;
    private readonly DatabaseBackupOptions _options;
    private readonly ILogger<DatabaseBackupService> _logger;

    public DatabaseBackupService(
        ISqlSugarClient client,
        DatabaseBackupOptions options,
        ILogger<DatabaseBackupService> logger)
    {
        _client = client;
        _options = options;
        _logger = logger;
    }

    /// <summary>执行数据库备份（SQLite：生成 yyyyMMdd_HHmmss_fff 时间戳格式的文件名）</summary>
    public void Backup()
    {
        try
        {
            if (!File.Exists(_options.SourceDbFilePath))
            {
                _logger.LogWarning("数据库备份跳过：源库文件不存在 {SourcePath}", _options.SourceDbFilePath);
                return;
            }

            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(_options.BackupDirectoryPath);

            // Millisecond precision keeps names distinct for backups taken within the same second,
            // and the fixed-width format makes name order match time order.
            string backupFilePath = Path.Combine(
                _options.BackupDirectoryPath,
                $"{_options.FileNamePrefix}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.db");

            _client.DbMaintenance.BackupDataBase(null, backupFilePath);

            if (!File.Exists(backupFilePath))
            {
                _logger.LogError("数据库备份未生成目标文件：{TargetPath}", backupFilePath);
                return;
            }

            _logger.LogInformation("数据库备份成功：{TargetPath}", backupFilePath);

            PruneOldBackups();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "数据库备份失败：备份目录 {BackupDirectory}", _options.BackupDirectoryPath);
        }
    }

    /// <summary>清理过期备份文件，仅保留最新的 MaxBackupCount 个</summary>
    private void PruneOldBackups()
    {
        // A non-positive limit turns pruning off and keeps every backup.
        if (_options.MaxBackupCount <= 0) return;

        // Ordinal order on the full path equals time order because all matches share the folder
        // and prefix and the timestamp is zero-padded. Example: a limit of 5 with 7 files gives an
        // excess of 2, deleting the two oldest.
        List<string> backupFiles = Directory
            .GetFiles(_options.BackupDirectoryPath, _options.FileNamePrefix + "_*.db")
            .OrderBy(p => p, StringComparer.Ordinal)
            .ToList();

        int excess = backupFiles.Count - _options.MaxBackupCount;
        if (excess <= 0) return;

        // 按文件名升序（即时间升序）取最旧的 excess 个删除
        foreach (string oldFile in backupFiles.Take(excess))
        {
            // A failed delete is logged and the loop continues with the next file.
            try
            {
                File.Delete(oldFile);
                _logger.LogInformation("清理过期备份：{BackupFile}", oldFile);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "清理过期备份失败：{BackupFile}", oldFile);
            }
        }
    }
}
