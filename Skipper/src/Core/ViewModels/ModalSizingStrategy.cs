using Avalonia;
using Skipper.Core.ViewModels;
using Skipper.ViewModels;
using ReactiveUI;

namespace Skipper.Core.ViewModels
{
    /// <summary>
    /// Strategy for determining modal size based on content.
    /// </summary>
    public abstract class ModalSizingStrategy
    {
        /// <summary>
        /// Gets the maximum allowed size for the modal content.
        /// </summary>
        /// <param name="availableSize">The available size constraint.</param>
        /// <returns>The maximum size the modal can occupy.</returns>
        public abstract Size GetMaxSize(Size availableSize);

        /// <summary>
        /// Checks whether the ModalView must set its actual size
        /// </summary>
        public bool SetActualSize { get; protected set; }

        /// <summary>
        /// Checks whether the ModalView must set its width
        /// </summary>
        public bool SetWidth { get; protected set; } = true;

        /// <summary>
        /// Checks whether the ModalView must set its height
        /// </summary>
        public bool SetHeight { get; protected set; } = true;


        /// <summary>
        /// Gets the actual size to apply to the modal.
        /// </summary>
        /// <param name="availableSize">The available size constraint.</param>
        /// <returns>The actual size the modal should occupy.</returns>
        public abstract Size GetActualSize(Size availableSize);
    }
}
