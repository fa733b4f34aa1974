/*
 * Reads a control's properties by name or all together, and sets one from an expression string.
 */
using System.Collections.Generic;
using Skipper.Core.Models;

namespace Skipper.Core.Interfaces;

public interface IControlEditor
{
    ControlPropertyInfo GetProperty(string name);

    IEnumerable<ControlPropertyInfo> GetAllProperties();
    void UpdateProperty(string name, string expression);
}
