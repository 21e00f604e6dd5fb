using System.Collections.Generic;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The alert types and exchanges the server sends once per connection (general_info).
    /// </summary>
    public static partial class GuiEnvironment
    {
        private static readonly Dictionary<ISendManager, GeneralInfo> _generalInfo = new Dictionary<ISendManager, GeneralInfo>();

        /// <summary>
        /// The general info of this connection. The first call asks the server; until the reply
        /// arrives the tables are empty (GeneralInfo.DataReady is false).
        /// </summary>
        public static GeneralInfo GetGeneralInfo(ISendManager sendManager)
        {
            if (null == sendManager)
                return null;
            GeneralInfo result;
            lock (_generalInfo)
            {
                if (_generalInfo.TryGetValue(sendManager, out result))
                    return result;
                result = new GeneralInfo();
                _generalInfo[sendManager] = result;
            }
            result.RequestNow(sendManager);
            return result;
        }
    }
}
