using System;
using System.Collections.Generic;

namespace Skipper.Core.Attributes;

/// <summary>
/// The numeric values are not sequential, for example Display is 9 and Value is 10. They may set
/// the order of the groups.
/// </summary>
public enum GroupName
{
    Alignment = 500,
    Appearance = 15,
    Display = 9,
    Value = 10,
    Zones = 20,
    Header = 30,
    Font = 60,
    Interactivity = 40,
    Grid = 50,
    ActiveStatus = 70,
    InactiveStatus = 80,
    Other = 1000,
    ParentLayout = 1001
}

public class GroupAttribute(GroupName group) : Attribute
{
    /// <summary>
    /// The table is static and shared by the whole process. Dictionary is not thread-safe, so
    /// concurrent Translate calls need outside locking.
    /// </summary>
    private static readonly Dictionary<GroupName, string> s_Translations = new Dictionary<GroupName, string>();
    
    /// <summary>
    /// This attribute specified that the property should be displayed in the group, which defines the group section on the editors
    /// </summary>
    public GroupName Group { get; private set; } = group;

    /// <summary>
    /// When no translation is registered, the enum member name is returned, for example
    /// "ActiveStatus".
    /// </summary>
    internal static string GetTitle(GroupName key)
    {
        if (s_Translations.TryGetValue(key, out var translation))
        {
            return translation;
        }
        
        return key.ToString();
    }

    /// <summary>
    /// A later call for the same group replaces the earlier translation.
    /// </summary>
    public static void Translate(GroupName groupName, string translation)
    {
        if (!s_Translations.TryAdd(groupName, translation))
        {
            s_Translations[groupName] = translation;
        }
    }
}
