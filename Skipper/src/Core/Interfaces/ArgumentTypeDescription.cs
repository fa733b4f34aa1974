/*
 * Immutable record pairing an argument type with its display name, description and icon.
 */
using Skipper.Core.Runtime;

namespace Skipper.Core.Interfaces;

public record ArgumentTypeDescription(ArgumentType Type, string Name, string Description, string Icon);
