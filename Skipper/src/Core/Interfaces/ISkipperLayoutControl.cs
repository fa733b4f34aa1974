/*
 * A Skipper control holding child controls: it adds, removes and updates them along with their
 * SkipperControl properties, lists them, returns its placement control, switches edit mode, keeps
 * a settable ParentLevel, and supplies menu commands for itself and for its children.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Skipper.Core.Content;

namespace Skipper.Core.Interfaces;

public interface ISkipperLayoutControl : ISkipperControl
{
    void AddChild(Control control, SkipperControl controlProperties);
    void RemoveChild(Control control);

    void UpdateChild(Control control, SkipperControl controlProperties);

    IEnumerable<Control> GetChilds();

    ILayoutPlacementControl GetLayoutPlacementControl();
    void ToggleEditMode(bool editMode);
    int ParentLevel { get; set; }
    
    IEnumerable<ISkipperLayoutCommand> GetChildMenuCommands();
    IEnumerable<ISkipperLayoutCommand> GetMenuCommands();
}
