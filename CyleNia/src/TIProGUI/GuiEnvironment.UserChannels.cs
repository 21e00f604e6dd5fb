using System.Collections.Generic;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The user's own channels of the classic channel bar, read from the data folder when first
    /// used.
    /// </summary>
    public static partial class GuiEnvironment
    {
        private static List<CustomChannelList.UserChannelData> _userChannelList;

        public static List<CustomChannelList.UserChannelData> UserChannelList
        {
            get { return _userChannelList ?? (_userChannelList = CustomChannelList.Load(DataDirectory)); }
            set { _userChannelList = value; }
        }
    }
}
