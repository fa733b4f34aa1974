/*
 * Immutable record holding a flow's name, description and icon.
 */
namespace Skipper.Core.Interfaces;

public record FlowDescription(string Name, string Description, string Icon);
