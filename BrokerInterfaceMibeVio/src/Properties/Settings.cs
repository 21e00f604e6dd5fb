using System.Configuration;

namespace BrokerInterfaceMibeVio.Properties
{
    /// <summary>
    /// The plug-in's user settings: the OAuth access token pair, the linked accounts (comma
    /// joined), today's flattened positions and the local orders (JSON), and the counters behind
    /// local order ids and log session ids. The api hosts of the two environments are settings too.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Mono's settings provider writes a setting still at its default as an empty value (it
        /// serializes the value field, which a default never fills), so a save lost the api hosts.
        /// Such a setting, or one an earlier save under Mono left empty in user.config, is written
        /// as its default, as on Windows. Reading PropertyValue first gives an unread setting its
        /// default.
        /// </summary>
        public override void Save()
        {
            foreach (SettingsPropertyValue value in PropertyValues)
                if ("".Equals(value.PropertyValue) && !value.IsDirty || value.UsingDefaultValue)
                    value.SerializedValue = value.Property.DefaultValue;
            base.Save();
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string accessToken
        {
            get { return (string)this["accessToken"]; }
            set { this["accessToken"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string accessTokenSecret
        {
            get { return (string)this["accessTokenSecret"]; }
            set { this["accessTokenSecret"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string linkedAccounts
        {
            get { return (string)this["linkedAccounts"]; }
            set { this["linkedAccounts"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string positions
        {
            get { return (string)this["positions"]; }
            set { this["positions"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("[]")]
        public string localOrders
        {
            get { return (string)this["localOrders"]; }
            set { this["localOrders"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int sessionId
        {
            get { return (int)this["sessionId"]; }
            set { this["sessionId"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int orderId
        {
            get { return (int)this["orderId"]; }
            set { this["orderId"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("http://localhost:5820")]
        public string productionApiHost
        {
            get { return (string)this["productionApiHost"]; }
            set { this["productionApiHost"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("http://localhost:5820")]
        public string sandboxApiHost
        {
            get { return (string)this["sandboxApiHost"]; }
            set { this["sandboxApiHost"] = value; }
        }
    }
}
