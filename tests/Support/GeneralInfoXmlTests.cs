/*
 * Checks how GeneralInfo reads an alert-types reply. ReplyWith answers every request at once with
 * a fixed XML string, so RequestNow has finished before the assertions run. The UI culture is set
 * to German for the test, so the German description is picked where the reply has one. The finally
 * block puts the culture back so later tests on this thread keep theirs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using Xunit;

namespace CyleNia.Tests.Support
{
    /// <summary>
    /// CyleNiaZenbeLio's GeneralInfo reads the general_info reply through XmlHelper.
    /// </summary>
    public class GeneralInfoXmlTests
    {
        /// <summary>
        /// Ignores the outgoing message and answers with the reply given to the constructor.
        /// </summary>
        private sealed class ReplyWith : ISendManager
        {
            private readonly string _reply;
            public ReplyWith(string reply) { _reply = reply; }
            public void SendMessage(Dictionary<string, byte[]> message, TalkWithServer.Response response = null,
                bool streaming = false, object clientId = null, TalkWithServer.CancelToken token = null)
            {
                // The callback runs on the caller's thread before SendMessage returns, which is
                // why DataReady can be checked right after RequestNow with no waiting.
                response(Encoding.UTF8.GetBytes(_reply), clientId);
            }
            public void CancelMessage(TalkWithServer.CancelToken token) { }
            public bool isDemo() { return false; }
            public Action<string> IsTheGuiAliveAction { get; set; }
        }

        [Fact]
        public void ReplyIsReadWithCultureTextsAndDefaults()
        {
            CultureInfo saved = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
                GeneralInfo info = new GeneralInfo();
                info.RequestNow(new ReplyWith(
                    "<API><ALERT_TYPES>" +
                    "<NHP DIRECTION=\"+\" DESCRIPTION=\"New high\" DESCRIPTION_de=\"Neues Hoch\"/>" +
                    "<NLP DIRECTION=\"-\" DESCRIPTION=\"New low\"/>" +
                    "</ALERT_TYPES></API>"));

                Assert.True(info.DataReady);
                // The codes come back in the order their elements appear in the reply.
                Assert.Equal(new[] { "NHP", "NLP" }, info.GetAlertsInOrder());
                Assert.Equal("Neues Hoch", info.GetAlertName("NHP"));
                // NLP has no DESCRIPTION_de, so the plain DESCRIPTION is used even under de-DE.
                Assert.Equal("New low", info.GetAlertName("NLP"));
                // The DIRECTION of "-" on NLP reads back as Bearish.
                Assert.Equal(AlertColorType.Bearish, info.GetAlertColor("NLP"));
                // No OM_DAY_COUNT in the reply: the default stands.
                Assert.Equal(30, info.GetOddsMakerDays());
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = saved;
            }
        }
    }
}
