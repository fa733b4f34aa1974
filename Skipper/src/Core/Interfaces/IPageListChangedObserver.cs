/*
 * Receives a callback when the page list changes.
 */
namespace Skipper.Core.Interfaces;

public interface IPageListChangedObserver
{
    void OnPageListChanged();
}
