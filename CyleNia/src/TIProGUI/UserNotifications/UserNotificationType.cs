/*
 * Kinds of user notification; the default value of this type is info.
 */
namespace CyleNia.TIProGUI.UserNotifications
{
    public enum UserNotificationType
    {
        info,
        notification,
        outage
    }
}
