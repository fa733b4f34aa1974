/*
 * Defines the serializable document model: a root holding pages, history data sets, boat
 * appearance and instructions, plus page templates and a container for template sets. Each
 * settable page property except Id and Controls raises PropertyChanged on every assignment, even
 * when the value is unchanged. Clone makes a deep copy by round-tripping the page through
 * Newtonsoft JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Skipper.Core.Content
{
    public class SkipperModel
    {
        public string Version { get; set; } = "v1";
        public string MinVersion { get; set; } = "1.0.21";
        /// <summary>
        /// Each new instance gets a fresh GUID string, but deserialization replaces it with the
        /// stored value whenever the JSON contains one.
        /// </summary>
        public string Update { get; set; } = Guid.NewGuid().ToString();
        /// <summary>
        /// Pages and HistoryDataSets have no initializer, so they stay null unless they are
        /// assigned or present in the JSON.
        /// </summary>
        public ObservableCollection<SkipperPage> Pages { get; set; }
        public ObservableCollection<HistoryDataSet> HistoryDataSets { get; set; }
        public BoatAppearanceModel BoatAppearance { get; set; } = new BoatAppearanceModel();
        public List<Instructions> Instructions { get; set; } = [];
    }

    public class SkipperPage : INotifyPropertyChanged
    {
        public const string PhoneVisibleKey = "Phone";
        public const string TabletVisibleKey = "Tablet";
        public const string DesktopVisibleKey = "Desktop";

        public SkipperPage()
        {
        }

        private string _Title;
        public string Title
        {
            get { return _Title; }
            set
            {
                _Title = value;
                OnPropertyChanged("Title");
            }
        }

        /// <summary>
        /// Clone keeps the same Id, because the serialized value overwrites the GUID generated for
        /// the new object.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        private string _Icon = "fa-home";
        public string Icon
        {
            get { return _Icon; }
            set
            {
                _Icon = value;
                OnPropertyChanged("Icon");
            }
        }

        private bool _IsVisible;
        /// <summary>
        /// Pages start hidden, since the field defaults to false.
        /// </summary>
        public bool IsVisible { get => _IsVisible; set { _IsVisible = value; OnPropertyChanged("IsVisible"); } }

        private bool _IsFavorite;
        public bool IsFavorite
        {
            get => _IsFavorite;
            set
            {
                _IsFavorite = value;
                OnPropertyChanged("IsFavorite");
            }
        }

        /// <summary>
        /// The default joins all three keys with '+', giving "Phone+Tablet+Desktop", which makes a
        /// new page visible on every platform.
        /// </summary>
        private string _PlatformVisibility = $"{PhoneVisibleKey}+{TabletVisibleKey}+{DesktopVisibleKey}";
        public string PlatformVisibility
        {
            get => _PlatformVisibility;
            set
            {
                _PlatformVisibility = value;
                OnPropertyChanged(nameof(PlatformVisibility));
            }
        }
        public ObservableCollection<SkipperControl> Controls { get; set; } = new ObservableCollection<SkipperControl>();

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The copy is always a plain SkipperPage, so cloning a SkipperPageTemplate loses Author,
        /// Category and the other template fields. Event handlers are not serialized, so the copy
        /// starts with no PropertyChanged subscribers.
        /// </summary>
        public SkipperPage Clone()
        {
            var str = JsonConvert.SerializeObject(this);
            return JsonConvert.DeserializeObject<SkipperPage>(str);
        }
    }

    public class SkipperPageTemplate : SkipperPage
    {
        public string Author { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        /// <summary>
        /// Both arrays default to empty rather than null, so a template that declares no
        /// requirements can be enumerated without a null check.
        /// </summary>
        public string[] RequiredPlugins { get; set; } = System.Array.Empty<string>();
        public string[] RequiredApis { get; set; } = System.Array.Empty<string>();
        public bool CustomizeBindings { get; set; } = true;
    }

    public class SkipperTemplates
    {
        public string Version { get; set; } = "1";
        public string Source { get; set; }
        /// <summary>
        /// Templates has no initializer and stays null until assigned or read from JSON.
        /// </summary>
        public SkipperPageTemplate[] Templates { get; set; }
    }
}
