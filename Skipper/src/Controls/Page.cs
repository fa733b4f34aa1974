using Avalonia.Controls;
using Skipper.Interfaces;
using Skipper.ViewModels;
using Splat;
using System;

namespace Skipper.Controls;

/// <summary>
/// Main base class for all Skipper pages. 
/// </summary>
public class Page : UserControl
{
    /// <summary>
    /// True if the page can be edited by the user(set with <see cref="ToggleEditMode"/>.
    /// </summary>
    public bool IsEditable { get; protected set; }

    /// <summary>
    /// Resolved from the locator on every access, not cached.
    /// </summary>
    protected IUI UI => Locator.Current.GetService<IUI>();

    /// <summary>
    /// Pages show the main menu unless a subclass turns it off.
    /// </summary>
    public bool ShowMainMenu { get; protected set; } = true;

    public Page()
    {
    }

    public virtual void OnAppeared()
    {
    }

    public virtual void OnDisappearing()
    {
    }

    public T GetService<T>()
    {
        return Locator.Current.GetService<T>();
    }

    /// <summary>
    /// Pages that support editing must override this; the base throws NotSupportedException.
    /// </summary>
    public virtual void ToggleEditMode()
        => throw new NotSupportedException();
}
