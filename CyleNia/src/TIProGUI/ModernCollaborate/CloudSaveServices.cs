using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.XML;

namespace CyleNia.TIProGUI.ModernCollaborate
{
    /// <summary>
    /// What happened on the server's and what the panel is to show.
    /// </summary>
    public sealed class CloudSaveOutcome
    {
        /// <summary>
        /// The saved layout's link, which is what goes in the clipboard and on the QR code.
        /// </summary>
        public string Link { get; set; }
        /// <summary>
        /// What did not work, and what to do about it.
        /// </summary>
        public string Problem { get; set; }
    }

    /// <summary>
    /// How a window's layout is written for the cloud, and how the server's answer is turned
    /// into something to show.
    /// </summary>
    public static class CloudSaveRules
    {
        /// <summary>
        /// The biggest layout, in bytes of UTF-8, that is sent to be saved.
        /// </summary>
        public const int MaxLayoutBytes = 500000;

        /// <summary>
        /// How many times the same request is sent when no answer comes back.
        /// </summary>
        public const int Attempts = 3;

        /// <summary>
        /// The window as it is to be saved. A window with a classic layout writes its marked
        /// settings; anything else is written by the layout manager.
        /// </summary>
        public static string LayoutOf(Form window)
        {
            ISaveClassicLayout native = window as ISaveClassicLayout;
            if (native == null)
            {
                return LayoutManager.Instance().SaveSome(false, new List<Form>() { window }).OuterXml;
            }
            XmlDocument document = new XmlDocument();
            XmlNode root = document.CreateElement("LAYOUT");
            document.AppendChild(root);
            ClassicLayout.SaveMarked(native, root);
            return document.OuterXml;
        }

        /// <summary>
        /// Why this layout cannot be saved, or nothing when it can.
        /// </summary>
        public static string LayoutProblem(string layout)
        {
            if (String.IsNullOrEmpty(layout))
            {
                return "This window could not be saved: its layout is empty.";
            }
            // Counted in UTF-8 bytes, not characters, because non-ASCII text takes more than one
            // byte per character.
            if (System.Text.Encoding.UTF8.GetByteCount(layout) > MaxLayoutBytes)
            {
                return "This window is too big to save to the cloud.";
            }
            return null;
        }

        /// <summary>
        /// The address in an answer: trimmed, with `http:` replaced by `https:`.
        /// </summary>
        public static string LinkFrom(string code)
        {
            // Every "http:" in the trimmed text is replaced, not only a leading one.
            return String.IsNullOrWhiteSpace(code) ? null : code.Trim().Replace("http:", "https:");
        }

        /// <summary>
        /// What the server said out of its answer.
        /// </summary>
        public static CloudSaveOutcome Outcome(byte[] body)
        {
            // A null body stands for no answer at all, which is told apart from an answer that
            // lacks a code.
            if (body == null)
            {
                return new CloudSaveOutcome { Problem = "The server could not be reached. Try again in a moment." };
            }
            string code = null;
            try
            {
                code = XmlHelper.Property(XmlHelper.Node(XmlHelper.Get(body), 0), "CODE", null);
            }
            catch
            {
                // An answer that is not ours to read.
            }
            string link = LinkFrom(code);
            if (link != null)
            {
                return new CloudSaveOutcome { Link = link };
            }
            return new CloudSaveOutcome
            {
                Problem = "The server did not take it. Try again in a moment."
            };
        }
    }

    /// <summary>
    /// The save to the cloud, for the real thing. A request that gets no answer is sent again,
    /// up to <see cref="CloudSaveRules.Attempts"/> times.
    /// </summary>
    public sealed class CloudSaveServices : ICloudSaveServices
    {
        public string Unavailable(CollaborateRequest request)
        {
            if (!((request.Host is Form) && (request.Host is ISaveLayout)))
            {
                return "This window cannot be saved to the cloud.";
            }
            if (request.Connection == null)
            {
                return "There is no connection to the server.";
            }
            if ((request.Connection.LoginManager != null) && request.Connection.LoginManager.IsDemo)
            {
                return "The demo cannot save to the cloud.";
            }
            return null;
        }

        public void Save(CollaborateRequest request, string title, string description,
                         Action<CloudSaveOutcome> done)
        {
            // Taken at the start, on the caller's thread, so done is called back on that thread
            // after the network reply.
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            string unavailable = Unavailable(request);
            if (unavailable != null)
            {
                done(new CloudSaveOutcome { Problem = unavailable });
                return;
            }
            // Unavailable has already made sure the host is both a Form and an ISaveLayout.
            Form form = (Form)request.Host;
            ISaveLayout saving = (ISaveLayout)form;

            string layout;
            try
            {
                layout = CloudSaveRules.LayoutOf(form);
            }
            catch (Exception exp)
            {
                done(new CloudSaveOutcome { Problem = "This window could not be saved: " + exp.Message });
                return;
            }
            string problem = CloudSaveRules.LayoutProblem(layout);
            if (problem != null)
            {
                done(new CloudSaveOutcome { Problem = problem });
                return;
            }

            Dictionary<string, byte[]> message = TalkWithServer.CreateMessage(
                "command", "save_to_cloud",
                "layout", layout,
                "icon", saving.WindowIconCache.WindowName,
                "window_count", 1,
                "clear_previous_layout", false,
                "fill_screen", false,
                "short_description", title ?? "",
                "long_description", description ?? "");
            ISendManager send = request.Connection.SendManager;
            int attempts = 0;
            Action go = null;
            go = delegate()
            {
                send.SendMessage(message, delegate(byte[] body, object clientId)
                {
                    if (body == null)
                    {
                        // Only a missing answer is retried; an answer, even a refusal, is final.
                        // After the last try, the null body becomes a could-not-reach problem.
                        if (++attempts < CloudSaveRules.Attempts)
                        {
                            // The same message is sent again from inside the reply callback.
                            go();
                            return;
                        }
                    }
                    CloudSaveOutcome outcome;
                    try
                    {
                        outcome = CloudSaveRules.Outcome(body);
                    }
                    catch (Exception exp)
                    {
                        outcome = new CloudSaveOutcome { Problem = "The answer could not be read: " + exp.Message };
                    }
                    dispatcher.BeginInvoke(new Action(delegate() { done(outcome); }));
                }, false, null, null);
            };
            go();
        }
    }
}
