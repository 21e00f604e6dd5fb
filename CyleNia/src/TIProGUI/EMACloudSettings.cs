/*
 * Holds EMA cloud display options and entries; ActiveItems builds a new filtered list of the
 * Active entries on every read.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI
{
    public class EMACloudSettings
    {
        public bool DisplayOnlyLastTwoTrades { get; set; } = false;
        public bool DisplayBuySellFlags { get; set; } = true;
        public List<EMACloudSetting> Items { get; set; } = new List<EMACloudSetting>();
        
        public List<EMACloudSetting> ActiveItems => Items.Where(x => x.Active).ToList();
    }
}
