using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CyleNia.ServerConnection;
using CyleNia.Tests.Alerts;
using CyleNia.TIProGUI.UserNotifications;
using Xunit;

namespace CyleNia.Tests.Lists
{
    [Collection("WinForms")]
    public class UserNotificationsTests
    {
        private static ListViewItem[] Listed(UserNotificationsForm form)
        {
            ListView list = form.Controls.Find("lstNotifications", true).OfType<ListView>().Single();
            Pump.Until(() => list.Items.Count > 0, 10);
            return list.Items.Cast<ListViewItem>().ToArray();
        }

        // The window lists the server's notifications and opens with the first one, which marks
        // it read on the server: the next window no longer shows it bold (unread).
        [Fact]
        public void AnUnreadNotificationIsShownBoldAndOpeningItMarksItRead()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            {
                using (UserNotificationsForm form = new UserNotificationsForm(null, standIn.Master))
                {
                    form.Show();
                    ListViewItem welcome = Listed(form).Single();
                    Assert.Equal("Welcome", welcome.Text);
                    Assert.True(welcome.Selected);
                    Assert.True(((UserNotification)welcome.Tag).Read);
                }
                using (UserNotificationsForm form = new UserNotificationsForm(null, standIn.Master))
                {
                    form.Show();
                    Assert.False(Listed(form).Single().Font.Bold);
                }
            }
        }

        // A refresh rebuilds the notifications from the server: the listed item then holds the
        // notification the window's close check reads, and one the server no longer has leaves
        // the list.
        [Fact]
        public void ARefreshPointsTheListAtTheServersNotificationsAndDropsRemovedOnes()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            using (UserNotificationsForm form = new UserNotificationsForm(null, standIn.Master))
            {
                form.Show();
                ListViewItem welcome = Listed(form).Single();
                UserNotification before = (UserNotification)welcome.Tag;
                form.RefreshNotifications();
                Pump.Until(() => welcome.Tag != before, 10);
                Assert.Same(UserNotifications.UserNotificationsQueue.Single(), welcome.Tag);

                standIn.Master.SendManager.SendMessage(TalkWithServer.CreateMessage("command", "notification_command",
                    "subcommand", "mark_notification_deleted", "id", before.ID));
                form.RefreshNotifications();
                Assert.True(Pump.Until(() => welcome.ListView == null, 10));
            }
        }
    }
}
