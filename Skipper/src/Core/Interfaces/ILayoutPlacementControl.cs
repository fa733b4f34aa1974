/*
 * An input element in a layout that can be updated to a new SkipperControl.
 */
using Avalonia.Input;
using Skipper.Core.Content;

namespace Skipper.Core.Interfaces;

public interface ILayoutPlacementControl : IInputElement
{
    void UpdateControl(SkipperControl newControl);
}
