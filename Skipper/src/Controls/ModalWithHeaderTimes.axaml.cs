using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using Skipper.Interfaces;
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
    public abstract class ModalWithHeaderTimes : Modal
    {
        /// <summary>
        /// Modal with only a close command; there is no done command.
        /// </summary>
        public static readonly StyledProperty<ICommand> CloseCommandProperty =
            AvaloniaProperty.Register<ModalWithHeaderTimes, ICommand>(nameof(CloseCommand));

        public ICommand CloseCommand
        {
            get => GetValue(CloseCommandProperty);
            set => SetValue(CloseCommandProperty, value);
        }


        /// <summary>
        /// Close finishes the modal with false unless OnGoBack is overridden.
        /// </summary>
        public ModalWithHeaderTimes()
        {
            CloseCommand = ReactiveCommand.Create(OnGoBack);
        }

        protected virtual void OnGoBack()
        {
            Close(false);

        }



    }
}
