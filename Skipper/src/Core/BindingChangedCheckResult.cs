using System.Collections.Generic;

namespace Skipper.Core;

/// <summary>
/// Outcome of checking a binding change: proposed values and whether an action can apply them. An
/// empty list means there is nothing to propose.
/// </summary>
public class BindingChangedCheckResult
{
    /// <summary>
    /// The list of key value pairs of property name, proposed new value.
    /// The Proposed value should be in legal format for the binding (e.g. include any format characters)
    /// but may lack a custom converter.
    /// </summary>
    public List<ProposedPropertyChange> ProposedChanges { get; } = new List<ProposedPropertyChange>();
    /// <summary>
    /// True if the control has a suitable action to apply or amend the change.
    /// </summary>
    public bool IsActionAvailable { get; set; }
    /// <summary>
    /// Name of the action to use the proposed value (if any).
    /// </summary>
    public string ActionText { get; set; }
 }
public class ProposedPropertyChange
{
    /// <summary>
    /// Description may be omitted; it is then null, and consumers fall back to the property name.
    /// </summary>
    public ProposedPropertyChange(Core.Models.ControlPropertyInfo propertyInfo, string proposedValue, string description = null)
    {
        PropertyInfo = propertyInfo;
        Value = proposedValue;
        Description = description;
    }
    public Core.Models.ControlPropertyInfo PropertyInfo { get; set; }
    public string Value { get; set; }
    /// <summary>
    /// Optional user-visible description of the property to update, for instance the text of an
    /// action button like "Update title-1" that a picker control may show alongside the field
    /// it edits. When <c>null</c>, consumers fall back to the property name.
    /// </summary>
    public string Description { get; set; }
}
