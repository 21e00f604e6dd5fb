/*
 * States of a user notification; the default value of this type is unread.
 */
namespace CyleNia.TIProGUI.UserNotifications
{
    public enum UserNotificationStatus
    {
        unread,
        read,
        deleted
    }
}
