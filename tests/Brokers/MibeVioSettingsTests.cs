using System.Configuration;

using BrokerInterfaceMibeVio.Api;
using Xunit;

namespace CyleNia.Tests.Brokers
{
    /// <summary>
    /// MibeVio's server address lives only in its settings: a save under Mono must keep it.
    /// </summary>
    public class MibeVioSettingsTests
    {
        [Fact]
        public void TheApiHostsSurviveTheSaveOfANewApi()
        {
            var t = typeof(MibeVioApi);
            var settings = (ApplicationSettingsBase)t.Assembly.GetType("BrokerInterfaceMibeVio.Properties.Settings").GetProperty("Default").GetValue(null);
            // A user.config that an earlier save under Mono left with an empty production host.
            BrokerStandIn.SetSetting(t, "productionApiHost", "");
            settings.Save();
            settings.Reload();

            new MibeVioApi("tester", "1.0"); // saves the settings for its session id
            settings.Reload(); // as the next run reads them
            Assert.Equal("http://localhost:5820", new MibeVioOAuthSession(MibeVioEnvironmet.PRODUCTION, "key", "secret").ApiHost);
            Assert.Equal("http://localhost:5820", new MibeVioOAuthSession(MibeVioEnvironmet.SANDBOX, "key", "secret").ApiHost);
        }
    }
}
