/*
 * Holds a progress snapshot for question import, plus a parameter item that data binding can watch
 * through PropertyChanged.
 */
using System.ComponentModel;

namespace EasyGeneratePaper.Services.Dtos
{
    /// <summary>题库导入进度。</summary>
    public class QuestionImportProgressDto
    {
        public QuestionProgressPhase Phase { get; set; }
        public int CompletedCount { get; set; }
        public int TotalCount { get; set; }
    }

    /// <summary>参数化页面全局试题参数项。</summary>
    public class QuestionParameterItemDto : INotifyPropertyChanged
    {
        /// <summary>
        /// No initializer, so Name is null until it is first assigned. Spacing defaults to 1 line,
        /// and the item is enabled by default.
        /// </summary>
        private string _name;
        private int _questionSpacingLines = 1;
        private bool _isEnabled = true;

        /// <summary>
        /// Plain auto-properties: changing Id or SortOrder raises no PropertyChanged, so bound
        /// views will not refresh for them.
        /// </summary>
        public long Id { get; set; }
        public int SortOrder { get; set; }

        public int QuestionSpacingLines
        {
            get => _questionSpacingLines;
            set
            {
                // The equality guard means assigning the current value raises no event, which
                // avoids redundant UI refreshes.
                if (_questionSpacingLines == value) return;
                _questionSpacingLines = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(QuestionSpacingLines)));
            }
        }

        /// <summary>试题参数名称（如：章节、年级）。</summary>
        public string Name
        {
            get => _name;
            set
            {
                // String == compares by value, so assigning an equal string with a different
                // reference also raises nothing.
                if (_name == value) return;
                _name = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
            }
        }

        /// <summary>是否参与生成查询。</summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled == value) return;
                _isEnabled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
