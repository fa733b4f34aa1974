using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using Skipper.Interfaces;
using System;
using System.Linq;
using System.Windows.Input;

namespace Skipper.Controls
{
    /// <summary>
    /// Class used for modal dialogs of size/positioning created in XAML that looks
    /// the same as the standard full-size modals.
    /// Intended use is from static call ModalExtensions.Show(modal).
    /// Note this class is not defined in a xaml file because it is abstract.
    /// </summary>
    public abstract class ModalWithHeader : Modal
    {
        /// <summary>
        /// Modal with header commands: back is always wired, done only after SetDoneCommand.
        /// </summary>
        public static readonly StyledProperty<ICommand> BackCommandProperty =
            AvaloniaProperty.Register<ModalWithHeader, ICommand>(nameof(BackCommand));

        public ICommand BackCommand
        {
            get => GetValue(BackCommandProperty);
            set => SetValue(BackCommandProperty, value);
        }

        public static readonly StyledProperty<ICommand> DoneCommandProperty =
            AvaloniaProperty.Register<ModalWithHeader, ICommand>(nameof(DoneCommand));

        public ICommand DoneCommand
        {
            get => GetValue(DoneCommandProperty);
            set => SetValue(DoneCommandProperty, value);
        }

        public static readonly StyledProperty<string> DoneTextProperty =
            AvaloniaProperty.Register<ModalWithHeader, string>(nameof(DoneText));

        public string DoneText
        {
            get => GetValue(DoneTextProperty);
            set => SetValue(DoneTextProperty, value);
        }

        /// <summary>
        /// Back closes with false by default; subclasses change this by overriding OnGoBack.
        /// </summary>
        public ModalWithHeader()
        {
            BackCommand = ReactiveCommand.Create(OnGoBack);
        }

        /// <summary>
        /// DoneCommand stays null until this is called. Without an action, done closes the modal
        /// with true.
        /// </summary>
        protected void SetDoneCommand(string doneText, Action doneAction = null)
        {
            DoneText = doneText;
            DoneCommand = ReactiveCommand.Create(doneAction ?? SimpleDone);
        }

        private void SimpleDone()
        {
            Close(true);
        }

        /// <summary>
        /// Override to validate or confirm before leaving. Call the base to complete with false.
        /// </summary>
        protected virtual void OnGoBack()
        {
            Close(false);
        }
    }
}
