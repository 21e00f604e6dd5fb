/*
 * Keeps one process-wide list of user notifications, keyed by ID. AddUserNotification builds a new
 * record from its arguments and appends it only when no entry with the same ID is present. If the
 * ID is already present, it shows a message box and leaves the list unchanged. UserNotification is
 * a plain bag of fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace CyleNia.TIProGUI.UserNotifications
{
    public static class UserNotifications
    {
        /// <summary>
        /// Shared static list with no locking, so every caller in the process reads and appends to
        /// the same instance.
        /// </summary>
        public static List<UserNotification> UserNotificationsQueue = new List<UserNotification>();

        public static void AddUserNotification(string id, DateTime? created, string subject, UserNotificationStatus? status, UserNotificationType? type, string message, string url, bool requiresAcknowledgement, DateTime? acknowledgedDate)
        {
            // IDs are compared with ordinal string equality, so a null id matches an existing
            // entry whose ID is null.
            var notification = UserNotificationsQueue.Find(x => x.ID == id);

            if (notification == null)
            {
                // Read is true only when status equals read; a null or any other status gives
                // false.
                UserNotificationsQueue.Add(new UserNotification()
                {
                    ID = id,
                    Created = created,
                    Subject = subject,
                    Status = status,
                    Type = type,
                    Message = message,
                    URL = url,
                    RequiresAcknowledgement = requiresAcknowledgement,
                    AcknowledgedDate = acknowledgedDate,
                    Read = status == UserNotificationStatus.read ? true : false
                });
            }
            else
            {
                // Existing entries are not updated, so fields passed for a duplicate ID are
                // discarded.
                System.Windows.Forms.MessageBox.Show("Message already in list");
            }
        }
    }

    [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "Needs to match server data")]
    public class UserNotification
    {
        public string ID = default;
        public string Subject = default;
        public DateTime? Created = default;
        public UserNotificationStatus? Status = default;
        public UserNotificationType? Type = default;
        public string Message = default;
        public string URL = default;
        public bool RequiresAcknowledgement = default;
        public DateTime? AcknowledgedDate = default;
        /// <summary>
        /// Set by AddUserNotification from Status at insertion time; it does not follow later
        /// changes to Status.
        /// </summary>
        public bool Read = false;
    }
}
