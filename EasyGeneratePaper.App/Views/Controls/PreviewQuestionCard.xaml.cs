/*
 * Hosts an HTML preview and re-raises its ContentRendered notification as the bubbling
 * CardRendered routed event, so a parent container can listen once for renders from every card it
 * holds.
 */
using System.Windows;

namespace EasyGeneratePaper.App.Views.Controls
{
    /// <summary>
    /// 预览题目卡片 Code-behind
    /// 填入题目数据后实时渲染 HTML，统一使用 CefHtmlPreviewControl
    /// </summary>
    public partial class PreviewQuestionCard : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// HTML 预览渲染完成后触发
        /// </summary>
        public static readonly RoutedEvent CardRenderedEvent =
            EventManager.RegisterRoutedEvent(nameof(CardRenderedEvent), RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(PreviewQuestionCard));

        public PreviewQuestionCard()
        {
            InitializeComponent();

            // 绑定 UserControl 级别的事件（传播到父级）
            HtmlPreview.ContentRendered += (_, _) =>
            {
                // Raised from the card itself, so handlers see the card, not the inner preview, as
                // the event source.
                RaiseEvent(new RoutedEventArgs(CardRenderedEvent));
            };
        }

        /// <summary>
        /// HTML 预览渲染完成事件（传播到父级）
        /// </summary>
        public event RoutedEventHandler CardRendered
        {
            add => AddHandler(CardRenderedEvent, value);
            remove => RemoveHandler(CardRenderedEvent, value);
        }
    }
}
