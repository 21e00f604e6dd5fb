/*
 * Declares the limit alert states and the handler signatures for limit alert messages received and
 * processed, each passing the message type and its XmlNode.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Xml;

namespace CyleNia.TIProGUI.LimitAlerts
{
    public enum LimitAlertStatus
    {
        TRIGGERED,
        WORKING,
        EXPIRED,
        INVALIDATED
    }
    public delegate void LimitAlertMessageProcessedHandler(string type, XmlNode message);
    public delegate void LimitAlertMessageReceivedHandler(string type, XmlNode message);
    public delegate void LimitAlertStatusProcessedHandler();
}
