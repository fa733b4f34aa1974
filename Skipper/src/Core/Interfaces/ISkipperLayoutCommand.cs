/*
 * An ICommand that may also carry an icon and text, both nullable.
 */
using System.Windows.Input;

namespace Skipper.Core.Interfaces;

public interface ISkipperLayoutCommand : ICommand
{
    string? Icon { get; }
    string? Text { get; }
}
