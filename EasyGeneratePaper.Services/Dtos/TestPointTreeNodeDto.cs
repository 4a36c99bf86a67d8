/*
 * Knowledge-point tree node that holds its child nodes in Children. Text, expansion, check state
 * and the valid-question count raise PropertyChanged when they change. Id, ParentId,
 * TestQuestionCount, Grade and SortOrder are plain properties that raise no event.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace EasyGeneratePaper.Services.Dtos
{
    /// <summary>知识点树节点；WPF 绑定时可替换为 ViewModel 包装。</summary>
    public class TestPointTreeNodeDto : INotifyPropertyChanged
    {
        public long Id { get; set; }
        /// <summary>
        /// Kept alongside Children; nothing in this class keeps the two in step.
        /// </summary>
        public long ParentId { get; set; }
        private string _nodeText;
        private bool _isExpanded;
        private bool _isChecked;
        /// <summary>
        /// Nullable so that "not yet computed" (null) stays distinct from a count of 0.
        /// </summary>
        private int? _validQuestionCount;

        public string NodeText
        {
            get => _nodeText;
            set
            {
                if (_nodeText == value) return;
                _nodeText = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NodeText)));
            }
        }
        public long TestQuestionCount { get; set; }
        public int Grade { get; set; }
        public int SortOrder { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;


        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded == value) return;
                _isExpanded = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
            }
        }

        /// <summary>
        /// Fields keep their defaults: NodeText is null, and all flags start false.
        /// </summary>
        public TestPointTreeNodeDto()
        {

        }

        /// <summary>选中状态；变更时通知 UI。</summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Affects this node only; checking it does not update its children or its parent.
                if (_isChecked == value) return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        /// <summary>模拟组卷：该知识点下符合条件的题目数（本地可缓存）。</summary>
        public int? ValidQuestionCount
        {
            get => _validQuestionCount;
            set
            {
                // Comparing nullable values means a change from null to 0 still counts as a change
                // and notifies.
                if (_validQuestionCount == value) return;
                _validQuestionCount = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ValidQuestionCount)));
            }
        }

        /// <summary>
        /// Starts as an empty collection. Adding or removing nodes notifies through the collection,
        /// but replacing the whole collection raises no PropertyChanged.
        /// </summary>
        public ObservableCollection<TestPointTreeNodeDto> Children { get; set; } = [];
    }
}
