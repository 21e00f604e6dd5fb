using System.Windows.Forms;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The connection lamp at the foot of the main window. It turns red while the server
    /// refuses the account.
    /// </summary>
    public partial class MainForm
    {
        private TickPanel tickPanel1;

        public TickPanel TickPanel { get { return tickPanel1; } }

        partial void AddTickPanel()
        {
            // Sized to the strip: Mono's strip otherwise shrinks a hosted panel to its (empty)
            // preferred size.
            tickPanel1 = new TickPanel { Name = "tickPanel1", AutoScaleMode = AutoScaleMode.None, Size = new System.Drawing.Size(120, 18) };
            if (null != ConnectionMaster)
            {
                tickPanel1.InitializeConnection(ConnectionMaster);
                ConnectionMaster.LoginManager.AccountStatusUpdate += (source, args) => tickPanel1.SetCurrentAccountStatusIsGood(IsGood(args.accountStatus));
                tickPanel1.SetCurrentAccountStatusIsGood(IsGood(ConnectionMaster.LoginManager.AccountStatus));
            }
            statusStrip1.Items.Insert(0, new ToolStripControlHost(tickPanel1) { Name = "tickPanelHost", AutoSize = false, Size = tickPanel1.Size });
        }

        /// <summary>Every state but a refused, expired or displaced account.</summary>
        public static bool IsGood(AccountStatus status)
        {
            switch (status)
            {
                case AccountStatus.BadUserName:
                case AccountStatus.BadPassword:
                case AccountStatus.AnotherUser:
                case AccountStatus.RequirePayment:
                case AccountStatus.BadMembership:
                case AccountStatus.UpgradingServers:
                    return false;
                default:
                    return true;
            }
        }
    }
}
