/*
 * Maps a system user row, which UserRepository looks up by UserNumber, Phone or UserName.
 */
using EasyGeneratePaper.Data.Ids;
using SqlSugar;

namespace EasyGeneratePaper.Data.Entities;

/// <summary>
/// 系统用户，对应表 SystemUser
/// </summary>
[SugarTable("SystemUser")]
public class SystemUser
{
    [SnowflakeId]
    [SugarColumn(IsPrimaryKey = true)]
    public long Id { get; set; }

    [SugarColumn(Length = 50)]
    public string? UserNumber { get; set; }

    [SugarColumn(Length = 100)]
    public string? Email { get; set; }

    [SugarColumn(Length = 20)]
    public string? Phone { get; set; }

    /// <summary>
    /// Password is the only required text column. No lookup column is declared unique here, so a
    /// lookup can meet several matching rows.
    /// </summary>
    public string Password { get; set; } = null!;

    [SugarColumn(Length = 100)]
    public string? Subject { get; set; }

    [SugarColumn(Length = 50)]
    public string? UserName { get; set; }
}
