using ReactiveUI;

namespace Skipper.ViewModels
{
    /// <summary>
    /// Menu entry. Title, Icon, IsSelected, IsVisible and IsMainbarVisible raise change
    /// notifications; Command, Argument, SortOrder, Description and IsUserPageContextVisible do
    /// not, so set those before the item is bound.
    /// </summary>
    public class MainMenuItem : ViewModelBase
    {
        private string _Title;
        public string Title { get => _Title; set { _Title = value; OnPropertyChanged();  } }
        public System.Windows.Input.ICommand Command { get; set; }
        public object Argument { get; set; }
        private string _Icon;
        public string Icon
        {
            get => _Icon;
            set { _Icon = value; OnPropertyChanged(); }
        }

        private bool _IsSelected;
        public bool IsSelected
        {
            get => _IsSelected;
            set { _IsSelected = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Items start visible; setting false notifies bound views.
        /// </summary>
        private bool _IsVisible = true;
        public bool IsVisible
        {
            get => _IsVisible;
            set { _IsVisible = value; OnPropertyChanged(); }
        }

        public int SortOrder { get; set; }
        /// <summary>
        /// Sort values: 300 by default, and a 100 to 150 band for user pages.
        /// </summary>
        public const int DefaultSortOrder = 300;
        public const int UserPageSortOrder = 100;
        public const int MaxUserPageSortOrder = 150;

        /// <summary>
        /// Optional short description shown beneath the title when the item is
        /// rendered in a vertical layout (e.g. the collapsed UI sidebar).
        /// </summary>
        public string Description { get; set; }

        private bool _IsMainbarVisible = true;
        /// <summary>
        /// If set to <c>false</c> the item's card is filtered out of the landing-page
        /// main menu tiles without affecting its presence in other menus such as the floating sidebar.
        /// </summary>
        public bool IsMainbarVisible
        {
            get => _IsMainbarVisible;
            set { _IsMainbarVisible = value; OnPropertyChanged(); }
        }

        public bool IsUserPageContextVisible{ get; set; }
    }
}
