/*
 * Pairs an editor control with the string property its argument binds to.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Reactive.Subjects;

namespace Skipper.Interfaces
{
    public record ConverterArgumentEditor(Control Control, AvaloniaProperty<string> BindProperty);
}
