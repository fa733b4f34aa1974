/*
 * Enum of three placements for a modal: along the bottom, centered, or filling.
 */
namespace Skipper.Controls;

public enum ModalStartupLocation
{
    Bottom,
    Center,
    Fill
}
