/*
 * Names nine option pages as an enum whose members take default values zero through eight.
 */
using System.Windows.Forms;

namespace CyleNia.TIProGUI.OptionsV2
{
    public enum OptionsPage
    {
        General,
        Connection,
        Layouts,
        TimeOptions,
        SocialNetworks,
        Upgrade,
        Brokerage,
        AiTradeSize,
        Notifications
    }
}
