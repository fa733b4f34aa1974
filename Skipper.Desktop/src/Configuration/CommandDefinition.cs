/*
 * Holds a serializable command with optional arguments; arguments stay null unless set.
 */
using System.Runtime.Serialization;

namespace Skipper.Desktop.Configuration;

[DataContract]
public class CommandDefinition
{
    [DataMember]
    public string Command { get; set; } = "";

    [DataMember]
    public string? Arguments { get; set; }
}
