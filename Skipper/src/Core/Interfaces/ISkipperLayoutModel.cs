/*
 * A layout model that may supply an editor for a child property, or null, and adjusts the
 * properties of a new child.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Skipper.Core.Models;

namespace Skipper.Core.Interfaces;

public interface ISkipperLayoutModel
{
    Control? GetEditorForChildProperty(ControlPropertyInfo propertyInfo);
    void UpdateNewChildProperties(IEnumerable<ControlPropertyInfo> properties);
}
