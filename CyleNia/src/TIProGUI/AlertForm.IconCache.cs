using System;

namespace CyleNia.TIProGUI
{
    public partial class AlertForm
    {
        public static readonly WindowIconCache WindowIconCache = new WindowIconCache(FORM_TYPE);

        /// <summary>
        /// Replays the config with no explicit range: the server's own default span of history.
        /// </summary>
        public void SetConfigHistory(string Config)
        {
            SetConfigHistory(Config, null, null);
        }
    }
}
