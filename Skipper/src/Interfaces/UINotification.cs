using System;
using Avalonia.Animation;
using Avalonia.Media;


namespace Skipper.Interfaces
{
    public class UINotification : ViewModels.ViewModelBase
    {
        public string Message { get; set; }
        public string Title { get; set; }

        public string Icon { get; set; } = "fa-solid fa-triangle-exclamation";

        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(5);
        private NotificationState _State;
        /// <summary>
        /// Only State and Created raise change notifications; set the other properties before the
        /// notification is shown.
        /// </summary>
        public NotificationState State { get => _State; set { _State = value; OnPropertyChanged(); } }
        public string Path { get; set; }

        /// <summary>
        /// Used to sort notifications, so that newer ones are above older ones. 
        /// This is less costly than re-populating / sorting an observable collection.
        /// Time notation is universal (UTC) so that we do not need to update all notifications on time change!
        /// </summary>
        public DateTime Created { get => _Created; set { _Created = value; OnPropertyChanged(); } }
        public bool HasAppeared { get; set; }
        public Appearance Appearance { get; set; }
        public Core.Models.ValueWithUnits? PreviewValue { get; set; }
        public bool IsSoundEnabled { get; set; }
        /// <summary>
        /// Set in UTC when the notification is constructed.
        /// </summary>
        private DateTime _Created = DateTime.UtcNow;

        /// <summary>
        /// Nominal and Normal are not alerts; every other state is.
        /// </summary>
        public bool IsAlertState()
        {
            return State != NotificationState.Nominal && State != NotificationState.Normal;
        }
        /// <summary>
        /// Copies everything except HasAppeared, which starts false. Created is kept, so the copy
        /// sorts next to the original.
        /// </summary>
        public UINotification Copy()
        {
            return new UINotification
            {
                Icon = Icon,
                Message = Message,
                Title = Title,
                Timeout = Timeout,
                State = State,
                Path = Path,
                Appearance = Appearance,
                PreviewValue = PreviewValue,
                IsSoundEnabled = IsSoundEnabled,
                Created = Created
            };
        }
    }
}
