/*
 * Immutable record of an event's name and its arguments, keyed by argument name.
 */
namespace Skipper.Core.Interfaces;

public record EventArguments( string Name, Dictionary<string, object> Arguments ) { }
