/*
 * Declares matching operations for question types and question origins: list all or only enabled,
 * toggle enabled, add, rename and move up or down, with types also carrying a line-spacing count.
 */
using EasyGeneratePaper.Services.Dtos;

namespace EasyGeneratePaper.Services.Abstractions;

/// <summary>
/// 题目来源参数（题型、出处）CRUD + 排序服务。
/// </summary>
public interface IQuestionParameterService
{
    Task<List<QuestionParameterItemDto>> GetTypesAsync();
    Task<List<QuestionParameterItemDto>> GetEnabledTypesAsync();
    Task SetTypeEnabledAsync(long id, bool isEnabled);
    /// <summary>
    /// A new type gets one spacing line when no value is passed.
    /// </summary>
    Task<QuestionParameterItemDto> AddTypeAsync(string name, int spacingLines = 1);
    Task RenameTypeAsync(long id, string name);
    Task<bool> MoveTypeAsync(long id, bool up);
    /// <summary>
    /// 修改题型行距。
    /// </summary>
    Task UpdateTypeSpacingAsync(long id, int spacingLines);

    Task<List<QuestionParameterItemDto>> GetOriginsAsync();
    Task<List<QuestionParameterItemDto>> GetEnabledOriginsAsync();
    Task SetOriginEnabledAsync(long id, bool isEnabled);
    /// <summary>
    /// Unlike AddTypeAsync, adding an origin takes no spacing value.
    /// </summary>
    Task<QuestionParameterItemDto> AddOriginAsync(string name);
    Task RenameOriginAsync(long id, string name);
    Task<bool> MoveOriginAsync(long id, bool up);
}
