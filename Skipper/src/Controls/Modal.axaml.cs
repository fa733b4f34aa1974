using Avalonia.Controls;
using Avalonia;
using Skipper.Interfaces;
using Splat;
using System.Linq;
using System.Threading.Tasks;


namespace Skipper.Controls
{
    /// <summary>
    /// The base class of all user interface modals, which may appear on top of each other.
    /// </summary>
    public abstract class Modal : UserControl
    {
        public static readonly StyledProperty<string> TitleProperty =
            AvaloniaProperty.Register<Modal, string>(nameof(Title));

        public string Title
        {
            get => GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        /// <summary>
        /// Describes where the modal should be shown, but see <see cref="IUI.ShowModal"/>.
        /// </summary>
        public ModalStartupLocation StartupLocation { get; protected set; }
        /// <summary>
        /// When set <see cref="WidthProperty"/> is not required to be set when showing in a modal (see <see cref="IUI.ShowModal"/>.
        /// </summary>
        public bool IsAdaptiveWidthEnabled { get; protected set; } = false;

        /// <summary>
        /// One result per instance. The first Close sets it, and later calls are ignored. Showing
        /// the same instance again returns an already completed task.
        /// </summary>
        private readonly TaskCompletionSource<bool> completionSource = new TaskCompletionSource<bool>();

        /// <summary>
        /// Call from inheriting class to close the modal win result to return as task result.
        /// </summary>
        /// <param name="result"></param>
        protected void Close(bool result)
        {
            // TrySetResult, so a second close neither throws nor changes the result.
            completionSource.TrySetResult(result);
        }

        /// <summary>
        /// Starts the modal as described in <see cref="IUI.ShowModal"/> and sets its 
        /// Z-index so that it appears on top.
        /// Inheriting classes of <see cref="Modal"/> may be passed to functions that take a <see cref="UserControl"/>.
        /// </summary>
        /// <returns></returns>
        public Task<bool> Show() => Show(completionSource.Task);

        internal Task<bool> Show(Task<bool> task)
        {
            /*
             * Kind of a hack here:
             * Little embedded modal dialogs are shown on a z-index 100 in DashboardView.
             * All normal modal dialogs appear beneath that z-layer.
             * It is not possible to set the z-index in XAML in the class definition. It is
             * possible to set it in the XAML loader call in the modal constructor, but requires
             * the modal class have a constructor that takes a XAML object as its parameter.
             * 
             * By setting the z-index here, I allow modals in XAML to potentially appear on top of
             * embedded modals.
             */
            ZIndex = 200;
            // The returned task comes from IUI.ShowModal; callers await it for the value passed to
            // Close.
            return Locator.Current.GetService<IUI>().ShowModal(this, task);
        }

        /// <summary>
        /// Hooks for subclasses; the base does nothing.
        /// </summary>
        public virtual void OnAppearing()
        {
        }

        public virtual void OnDisappearing()
        {
        }
    }
}
