/*
 * Mutable holder for a local service entry: display name, IP address, port and an optional
 * read-only map of string properties.
 */
namespace Skipper.Core.Interfaces;

public class LocalServiceEntry
{
    public string? DisplayName { get; set; }
    public string? IPAddress { get; set; }
    public int Port { get; set; }
    public IReadOnlyDictionary<string, string>? Properties { get; set; }
}
