/*
 * Appearance modes; Normal is value 0, so it is the default.
 */
namespace Skipper.Interfaces;

public enum Appearance
{
    Normal,
    IconAndMessage,
    WithPosition,
    WithValue
}
