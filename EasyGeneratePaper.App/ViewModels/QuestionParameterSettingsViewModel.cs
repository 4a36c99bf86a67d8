/*
 * Builds the question-type and question-origin tabs by passing one service's type-specific methods
 * into the shared tab class as delegates. The type tab gets spacing and enabled-state delegates,
 * so it shows, validates and saves spacing. The origin tab has no spacing delegate, so its spacing
 * input and column are hidden. Both tabs share one logger.
 */
using EasyGeneratePaper.App.ViewModels.Base;
using EasyGeneratePaper.Services.Abstractions;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.ViewModels;

/// <summary>
/// 题目参数设置的 ViewModel。
/// 聚合题目类型与题目来源两个页签的 ViewModel；
/// 单个页签的实现复用 <see cref="QuestionParameterItemTabViewModel"/>，
/// 题目参数的服务依赖 <see cref="IQuestionParameterService"/>。
/// </summary>
public class QuestionParameterSettingsViewModel : ViewModelBase
{
    /// <summary>题目类型页签。</summary>
    public QuestionParameterItemTabViewModel QuestionTypes { get; }

    /// <summary>题目来源页签。</summary>
    public QuestionParameterItemTabViewModel QuestionOrigins { get; }

    public QuestionParameterSettingsViewModel(IQuestionParameterService service, ILogger<QuestionParameterItemTabViewModel> logger)
    {
        Title = "题目参数设置";
        QuestionTypes = new QuestionParameterItemTabViewModel(
            "题目类型",
            () => service.GetTypesAsync(),
            (name, spacing) => service.AddTypeAsync(name, spacing),
            (id, name) => service.RenameTypeAsync(id, name),
            (id, up) => service.MoveTypeAsync(id, up),
            logger,
            (id, spacing) => service.UpdateTypeSpacingAsync(id, spacing),
            (id, enabled) => service.SetTypeEnabledAsync(id, enabled));
        // The named argument skips updateSpacingAsync, which leaves it null. The add lambda drops
        // the spacing value because the origin service takes only a name.
        QuestionOrigins = new QuestionParameterItemTabViewModel(
            "题目来源",
            () => service.GetOriginsAsync(),
            (name, _) => service.AddOriginAsync(name),
            (id, name) => service.RenameOriginAsync(id, name),
            (id, up) => service.MoveOriginAsync(id, up),
            logger,
            setEnabledAsync: (id, enabled) => service.SetOriginEnabledAsync(id, enabled));
    }
}
