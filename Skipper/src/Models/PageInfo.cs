/*
 * Observable page title, URI and icon; each setter raises a change notification so bound views
 * refresh.
 */
using Skipper.ViewModels;

namespace Skipper.Models
{
    public class PageInfo : ViewModelBase
    {
        private string _Title;
        public string Title { get => _Title; set { _Title = value; OnPropertyChanged(); } }
        public string PageUri { get => _PageUri; set { _PageUri = value; OnPropertyChanged(); } }

        public string Icon
        {
            get => _Icon;
            set { _Icon = value; OnPropertyChanged(); }
        }

        private string _PageUri;
        /// <summary>
        /// Icon starts as a non-empty default until a caller assigns one.
        /// </summary>
        private string _Icon = "fa-";
    }
}
