/*
 * Base contract for Skipper controls: each exposes a text to display.
 */
namespace Skipper;

public interface ISkipperControl
{
    string DisplayText { get; }
}
