/*
 * Asks the server what a cloud link or code holds and turns the XML reply into an MsCloudResult.
 * Fetch sends a cloud_import command, resends when the reply comes back empty, and races this
 * against a 25-second timer. A lock-guarded flag lets only the first outcome reach the caller,
 * always posted through the UI dispatcher. Read unwraps the reply's LAYOUT text, FromLayout counts
 * the windows and strategies in it, and Describe words the result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// Asks the server what a cloud link holds and unwraps the reply.
    ///
    /// The caller is answered once only: by the reply, by a failure, or by
    /// the time-out, whichever comes first.
    /// </summary>
    public static class MsCloud
    {
        /// <summary>
        /// Total sends per fetch, the first included: two empty replies are resent, and the third
        /// empty reply gives up.
        /// </summary>
        private const int Attempts = 3;

        public static void Fetch(ISendManager sendManager, string linkOrCode,
            System.Windows.Threading.Dispatcher ui, Action<MsCloudResult> done)
        {
            if (sendManager == null)
            {
                ui.BeginInvoke(new Action(() => done(MsCloudResult.Failure("There is no connection to ask with."))));
                return;
            }

            // Reduces a pasted link to its code; a null input is treated as empty, so it ends in
            // the message below.
            string code = LoadFromCloud.ScrubCloudLink(linkOrCode ?? "");
            if (code.Length == 0)
            {
                ui.BeginInvoke(new Action(() => done(MsCloudResult.Failure("Paste a cloud link first."))));
                return;
            }

            // Whichever comes first of reply, failure, time-out or thrown exception sets answered
            // under the lock; every later call returns early, so done runs once.
            object once = new object();
            bool answered = false;
            Action<MsCloudResult> answer = result =>
            {
                lock (once) { if (answered) return; answered = true; }
                ui.BeginInvoke(new Action(() => done(result)));
            };

            int attempt = 0;
            TalkWithServer.Response response = null;
            // The lambda reads response when it runs, not when it is created, so response must be
            // assigned before the first ask.
            Action ask = () =>
            {
                attempt++;
                Dictionary<string, byte[]> message = TalkWithServer.CreateMessage(
                    "command", "cloud_import",
                    "code", code);
                sendManager.SendMessage(message, response, false, message);
            };

            response = (body, clientId) =>
            {
                if (body == null)
                {
                    // A null body means no reply. Because attempt counts the sends already made,
                    // this resends until three have gone out.
                    if (attempt < Attempts) ask(); else answer(MsCloudResult.Failure("The server did not answer."));
                    return;
                }
                answer(Read(body));
            };

            try
            {
                ask();
                // The timer starts once, after the first send, so resends do not extend it: the 25
                // seconds cover all attempts together.
                Task.Delay(GiveUpAfter).ContinueWith(_ => answer(MsCloudResult.Failure("The server did not answer.")));
            }
            catch (Exception e)
            {
                answer(MsCloudResult.Failure(e.Message));
            }
        }

        private static readonly TimeSpan GiveUpAfter = TimeSpan.FromSeconds(25);

        /// <summary>The reply's layout, unwrapped.</summary>
        public static MsCloudResult Read(byte[] body)
        {
            XmlNode layout;
            try
            {
                XmlDocument response = CyleNia.XML.XmlHelper.Get(body);
                // LAYOUT is looked for under the document's first child; a missing level leaves
                // layout null, which falls into the not-found message below.
                layout = response?.Node(0)?.Node("LAYOUT");
            }
            catch (Exception) { return MsCloudResult.Failure("The server sent something that could not be read."); }

            string text = layout?.Text("") ?? "";
            if (text.Length == 0)
                return MsCloudResult.Failure("That link was not found. Check that it is whole, and that it has not been removed.");

            // LAYOUT's text is itself a whole XML document and is parsed a second time.
            XmlDocument parsed = CyleNia.XML.XmlHelper.Get(Encoding.UTF8.GetBytes(text));
            if (parsed == null)
                return MsCloudResult.Failure("That item could not be read (it is damaged).");

            return FromLayout(parsed);
        }

        /// <summary>What a layout holds that this window can be given.</summary>
        public static MsCloudResult FromLayout(XmlNode layout)
        {
            MsCloudResult result = new MsCloudResult();
            // Every descendant with a FORM_TYPE attribute counts as a window, whether or not a
            // strategy is found in it.
            XmlNodeList any = layout.SelectNodes(".//*[@FORM_TYPE]");
            result.WindowCount = any == null ? 0 : any.Count;
            result.Strategies.AddRange(MsLayout.Find(layout, "Cloud"));
            return result;
        }

        /// <summary>One line describing what came back, for the status strip.</summary>
        public static string Describe(MsCloudResult result)
        {
            // Checked in order: a failure wins, then any strategies; WindowCount matters only when
            // no strategies were found.
            if (result.Failed != null) return result.Failed;
            if (result.Strategies.Count > 0) return result.Strategies.Count + (result.Strategies.Count == 1 ? " strategy found." : " strategies found.");
            if (result.WindowCount == 0) return "That item holds no windows.";
            return "That item holds " + (result.WindowCount == 1 ? "1 window" : result.WindowCount + " windows") + ", and none of them is an alert window or a Multi-Strategy window.";
        }
    }
}
