using System.Collections.ObjectModel;
using Caliburn.Micro;

namespace GALLANIX.DalleNix.ViewModel
{
    /// <summary>
    /// A node of a check-box tree: checking a node checks all its children.
    /// </summary>
    public class TreeViewItemViewModel : PropertyChangedBase
    {
        private bool? _isChecked = false;

        /// <summary>
        /// The children are added by the derived node itself; lazyLoad is not used by any node.
        /// </summary>
        public TreeViewItemViewModel(TreeViewItemViewModel parent, bool lazyLoad)
        {
            Parent = parent;
        }

        public TreeViewItemViewModel Parent { get; private set; }

        public ObservableCollection<TreeViewItemViewModel> Children { get; } = new ObservableCollection<TreeViewItemViewModel>();

        public bool? IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                foreach (var child in Children)
                {
                    child.IsChecked = value;
                }
                NotifyOfPropertyChange(() => IsChecked);
            }
        }
    }
}
