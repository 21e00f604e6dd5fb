/*
 * Shows a small clickable icon that reflects notification counts. When acknowledgement is
 * required, a 500 ms timer alternates two icons to make it blink. DisplayNotificationCount is the
 * entry point: it sets the icons, refreshes an open notifications form, and opens a modal one only
 * when none is open and acknowledgement is needed. Clicking the control or either picture opens
 * the form modally with the stored parent form and connection master. UpdateConnectionMaster
 * replaces the connection master that later opens will use.
 */
using System.Linq;

namespace CyleNia.TIProGUI.UserNotifications
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using CyleNia.ZenbeLio.Interfaces;

    public class UserNotificationsControl : UserControl
    {
        // ReSharper disable once InconsistentNaming
        private Form _parentForm;

        // ReSharper disable once InconsistentNaming
        private IConnectionMaster _connectionMaster;

        // ReSharper disable once InconsistentNaming
        private string _userName;

        private IContainer components;

        private PictureBox picNoMessage;

        private PictureBox picNewMessage;

        private Timer timer1;

        /// <summary>
        /// InitializeComponent must run before DisplayNotificationCount because that method uses
        /// timer1 and both pictures; with zeros it stops the timer, shows the no-message icon and
        /// never opens a dialog.
        /// </summary>
        public UserNotificationsControl(Form parentForm, IConnectionMaster connectionMaster)
        {
            this._parentForm = parentForm;
            this._connectionMaster = connectionMaster;

            this.InitializeComponent();

            DisplayNotificationCount(0, 0, 0);
        }

        public void DisplayNotificationCount(int readCount, int unreadCount, int acknowledgementRequiredCount)
        {
            // While blinking, visibility is left to timer1_Tick; only when the timer stops are the
            // icons set explicitly.
            if (acknowledgementRequiredCount > 0)
            {
                this.timer1.Start();
            }
            else
            {
                this.timer1.Stop();
                if (unreadCount > 0)
                {
                    this.picNewMessage.Visible = true;
                    this.picNoMessage.Visible = false;
                }
                else
                {
                    this.picNewMessage.Visible = false;
                    this.picNoMessage.Visible = true;
                }
            }

            // Example: (0, 2, 1) with no form open starts the timer, gets false from
            // UpdateUserNotificationsForm and opens a modal dialog, so this call blocks until the
            // dialog closes.
            if (!UpdateUserNotificationsForm() && acknowledgementRequiredCount > 0)
            {
                this.ShowUserNotificationsForm();
            }
        }

        public string UserName
        {
            get
            {
                return _userName;
            }

            set
            {
                _userName = value;
            }
        }

        private void ShowUserNotificationsForm()
        {
            // The using declaration disposes the form once ShowDialog returns.
            using var userNotificationsForm = new UserNotificationsForm(_parentForm, _connectionMaster);
                userNotificationsForm.ShowDialog();
        }

        public static bool tryGetUserNotificationsForm(out UserNotificationsForm userNotificationsForm)
        {
            // Disposed instances can still appear in OpenForms, so they are skipped.
            userNotificationsForm = Application.OpenForms.OfType<UserNotificationsForm>().FirstOrDefault(x => !x.IsDisposed);

            return userNotificationsForm != null;
        }

        public bool UpdateUserNotificationsForm()
        {
            if (tryGetUserNotificationsForm(out var userNotificationsForm))
            {
                userNotificationsForm.RefreshNotifications();
                return true;
            }

            return false;
        }

        private void UserNotificationsControl_Click(object sender, EventArgs e)
        {
            ShowUserNotificationsForm();
        }

        private void UserNotificationsControl_Resize(object sender, EventArgs e)
        {
            // Centres vertically using picNoMessage's height, then adds 2. Both icons are 13 high,
            // so a height of 19 gives (19 - 13) / 2 = 3 and Top = 5.
            var y = (this.Height - this.picNoMessage.Height) / 2;
            this.picNoMessage.Top = y + 2;
            this.picNewMessage.Top = y + 2;
        }

        private void picNewMessage_Click(object sender, EventArgs e)
        {
            ShowUserNotificationsForm();
        }

        private void picNoMessage_Click(object sender, EventArgs e)
        {
            ShowUserNotificationsForm();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            this.picNoMessage.Visible = !this.picNoMessage.Visible;
            // Derived from the first toggle, so exactly one icon is visible after each tick,
            // whatever the state before.
            this.picNewMessage.Visible = !this.picNoMessage.Visible;
        }

        public void UpdateConnectionMaster(IConnectionMaster connectionMaster)
        {
            _connectionMaster = connectionMaster;
        }
        
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                // components owns timer1, so disposing it also disposes the timer.
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Both icons sit at the same point, with only picNoMessage visible at first; all clicks
        /// open the form.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CyleNia.TIProGUI.UserNotifications.UserNotificationsControl));
            this.picNoMessage = new System.Windows.Forms.PictureBox();
            this.picNewMessage = new System.Windows.Forms.PictureBox();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.picNoMessage)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picNewMessage)).BeginInit();
            this.SuspendLayout();
            //
            // picNoMessage
            //
            this.picNoMessage.Image = ((System.Drawing.Image)(resources.GetObject("picNoMessage.Image")));
            this.picNoMessage.Location = new System.Drawing.Point(3, 3);
            this.picNoMessage.Margin = new System.Windows.Forms.Padding(0);
            this.picNoMessage.Name = "picNoMessage";
            this.picNoMessage.Size = new System.Drawing.Size(16, 13);
            this.picNoMessage.TabIndex = 0;
            this.picNoMessage.TabStop = false;
            this.picNoMessage.Click += new System.EventHandler(this.picNoMessage_Click);
            //
            // picNewMessage
            //
            this.picNewMessage.Image = ((System.Drawing.Image)(resources.GetObject("picNewMessage.Image")));
            this.picNewMessage.Location = new System.Drawing.Point(3, 3);
            this.picNewMessage.Margin = new System.Windows.Forms.Padding(0);
            this.picNewMessage.Name = "picNewMessage";
            this.picNewMessage.Size = new System.Drawing.Size(16, 13);
            this.picNewMessage.TabIndex = 1;
            this.picNewMessage.TabStop = false;
            this.picNewMessage.Visible = false;
            this.picNewMessage.Click += new System.EventHandler(this.picNewMessage_Click);
            //
            // timer1
            //
            this.timer1.Interval = 500;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            //
            // UserNotificationsControl
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Black;
            this.Controls.Add(this.picNewMessage);
            this.Controls.Add(this.picNoMessage);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "UserNotificationsControl";
            this.Size = new System.Drawing.Size(23, 19);
            this.Click += new System.EventHandler(this.UserNotificationsControl_Click);
            this.Resize += new System.EventHandler(this.UserNotificationsControl_Resize);
            ((System.ComponentModel.ISupportInitialize)(this.picNoMessage)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picNewMessage)).EndInit();
            this.ResumeLayout(false);

        }
    }
}
