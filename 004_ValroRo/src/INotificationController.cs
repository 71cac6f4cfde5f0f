/*
 * Declares notification members: showing takes message text and returns a string, while updating
 * and removing take a string id and return a bool.
 */
namespace ValroRo
{
    public interface INotificationController
    {
        string ShowNotification(string message, int autoClose = 0, int color = -1, string tooltip = "");
        bool UpdateNotification(string id, string message, int autoClose = 0, int color = -1, string tooltip = "");
        bool RemoveNotification(string id);
    }
}
