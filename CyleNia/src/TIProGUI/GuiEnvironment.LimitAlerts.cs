using System.Collections.Generic;
using System.Linq;
using CyleNia.TIProGUI.LimitAlerts;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The user's price alerts (limit alerts), shared by the price-alert windows and the charts.
    /// </summary>
    public static partial class GuiEnvironment
    {
        private static LimitAlertsManager _limitAlertsMessageManager;

        /// <summary>
        /// The price alerts' link to the server, made for the default connection once there is
        /// one; null before that.
        /// </summary>
        public static LimitAlertsManager LimitAlertsMessageManager
        {
            get
            {
                if (null == _limitAlertsMessageManager)
                {
                    var connectionMaster = FindConnectionMaster("");
                    if (null != connectionMaster)
                        _limitAlertsMessageManager = new LimitAlertsManager(connectionMaster);
                }
                return _limitAlertsMessageManager;
            }
        }

        public static List<LimitAlert> LimitAlerts = new List<LimitAlert>();

        private static LimitAlert _oldestLimitAlertForDeletion;

        /// <summary>The alert deleted to make room when the user is at MaxLimitAlerts; Id "" for none.</summary>
        public static LimitAlert oldestLimitAlertForDeletion
        {
            get { return _oldestLimitAlertForDeletion ?? (_oldestLimitAlertForDeletion = new LimitAlert()); }
            set { _oldestLimitAlertForDeletion = value; }
        }

        public static void UpdateOldestLimitAlertForDeletion()
        {
            LimitAlert oldest = LimitAlerts.ToList().Where(a => null != a).OrderBy(a => a.Created).FirstOrDefault();
            oldestLimitAlertForDeletion = oldest ?? new LimitAlert();
        }
    }
}
