/*
 * A page that is notified when a UI notification is updated.
 */
using Skipper.Interfaces;

namespace Skipper.Core.Interfaces;

public interface INotificationAwarePage
{
    void OnNotificationUpdated(UINotification notification);
}
