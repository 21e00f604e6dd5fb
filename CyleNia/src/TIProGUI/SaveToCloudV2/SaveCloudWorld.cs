using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.SaveToCloudV2
{
	/// <summary>
	/// The real connections to the windows, the server and the settings.
	/// </summary>
	public sealed class SaveCloudWorld : ISaveCloudWorld
	{
		private readonly ISendManager _sendManager;
		private readonly Dispatcher _dispatcher;
		private readonly Action<string> _log;

		public SaveCloudWorld(ISendManager sendManager, Action<string> log = null)
		{
			_sendManager = sendManager;
			// Captured on the thread that builds this object, so answers from the server come back
			// on that thread; it has to be built on the screen's thread.
			_dispatcher = Dispatcher.CurrentDispatcher;
			_log = log;
		}

		public IList<SaveWindowInfo> Windows()
		{
			List<SaveWindowInfo> result = new List<SaveWindowInfo>();
			// Copied to a list first, so the forms open while this runs are walked as they were
			// when it started.
			List<Form> all = System.Windows.Forms.Application.OpenForms.Cast<Form>()
				.Where(x => !x.IsDisposed)
				.ToList();
			foreach (Form form in all)
			{
				ISaveLayout saved = form as ISaveLayout;
				// A window docked inside a panel is left out here and listed under its panel
				// instead, so no window shows twice.
				if (saved != null && !(form.ParentForm is WindowDocumentDock))
				{
					// One with its own icon.  A window inside a panel is not
					// counted.
					result.Add(Describe(form, saved.WindowIconCache, SaveRowKind.Window, null, saved.WindowIconCache.WindowName));
				}
				else if (form is MainDockForm)
				{
					// A panel and the windows in it.  The panel first, then
					// the windows, each marked as belonging to it.
					MainDockForm dock = (MainDockForm)form;
					result.Add(Describe(form, dock.WindowIconCache, SaveRowKind.Dock, null, form.Name));
					foreach (Form child in dock.ChildForms)
					{
						ISaveLayout childSaved = child as ISaveLayout;
						if (childSaved != null)
						{
							result.Add(Describe(child, childSaved.WindowIconCache, SaveRowKind.DockChild, form, childSaved.WindowIconCache.WindowName));
						}
					}
				}
			}
			// The settings that belong to no window.
			result.Add(new SaveWindowInfo
			{
				Kind = SaveRowKind.Special,
				Title = "Special layout items",
				IconName = "DEFAULT"
			});
			return result;
		}

		/// <summary>
		/// The icon name is read defensively: a cache that throws gives an empty name rather than
		/// losing the row.
		/// </summary>
		private static SaveWindowInfo Describe(Form form, WindowIconCache icon, SaveRowKind kind, Form dock, string windowName)
		{
			string iconName = "";
			try { iconName = icon != null ? (icon.WindowName ?? "") : ""; } catch (Exception) { }
			return new SaveWindowInfo
			{
				Handle = form,
				DockHandle = dock,
				Kind = kind,
				Title = form.Text,
				Detail = SaveCloudText.Where(form.Location.X, form.Location.Y, form.Size.Width, form.Size.Height),
				IconName = iconName,
				WindowName = windowName ?? "",
				V2Only = IsV2Only(form)
			};
		}

		/// <summary>
		/// Only a window the classic layout does not know about.  A window
		/// that knows how to be saved in the classic layout is never called
		/// V2 even if it also saves its own.  The rest is told by its type
		/// or its type name.
		/// </summary>
		public static bool IsV2Only(Form form)
		{
			// Asked first, so a window that saves both ways is always classic, even when it is a
			// DockableWindowV2 or has NextGen in its type name.
			if (form is ISaveClassicLayout)
			{
				return false;
			}
			return (form is DockableWindowV2)
				|| form.GetType().Name.IndexOf("NextGen", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// Each window is saved on its own try, so one that throws is logged and left out while the
		/// rest still go into the layout.
		/// </summary>
		public SaveLayoutResult BuildLayout(IList<object> windows, bool includeSpecial)
		{
			SaveLayoutResult result = new SaveLayoutResult();
			try
			{
				XmlDocument doc = new XmlDocument();
				XmlNode root = doc.CreateElement("LAYOUT");
				doc.AppendChild(root);
				foreach (object o in windows)
				{
					Form form = o as Form;
					if (form == null)
					{
						continue;
					}
					ISaveLayout saved = form as ISaveLayout;
					try
					{
						if (saved != null)
						{
							// A window that can be saved both NextGen and
							// classic: the classic form is the one asked.
							ISaveClassicLayout classic = form as ISaveClassicLayout;
							if (classic != null)
							{
								ClassicLayout.SaveMarked(classic, root);
							}
							else
							{
								saved.SaveLayout(root);
							}
						}
						else if (form is MainDockForm)
						{
							LayoutManager.Instance().SaveDockPanelFormLayout(root, form);
						}
					}
					catch (Exception error)
					{
						Log("SaveToCloudV2 - a window could not be saved: " + form.GetType().Name + ": " + error.GetType().Name + ": " + error.Message);
					}
					IHandlesStrategies holder = form as IHandlesStrategies;
					// Stops asking once one window has said yes; a window that throws when asked
					// counts as no.
					if (!result.HasPrivateList && holder != null)
					{
						try { result.HasPrivateList = holder.StrategyContainsPrivateList(); } catch (Exception) { }
					}
				}
				// To full size before anything else is added: the special
				// layout below already keeps its own numbers and must not be
				// scaled twice.
				LayoutScale.ToSaved(doc.DocumentElement);
				// The special items come after the scaling on purpose, so their numbers reach the
				// server as they are.
				if (includeSpecial)
				{
					XmlDocument special = LayoutManager.Instance().SaveSome(true, new List<Form>());
					if (special.DocumentElement != null)
					{
						// Copied, not moved.
						foreach (XmlNode node in special.DocumentElement.ChildNodes.Cast<XmlNode>().ToList())
						{
							root.AppendChild(doc.ImportNode(node, true));
						}
					}
				}
				result.Layout = doc.OuterXml;
			}
			catch (Exception error)
			{
				result.Problem = "The layout could not be made: " + error.Message;
				Log("SaveToCloudV2 - the layout could not be made: " + error.GetType().Name + ": " + error.Message);
			}
			return result;
		}

		public string Unavailable()
		{
			if (_sendManager == null)
			{
				return "There is no connection to the server.";
			}
			try
			{
				// If asking about the demo throws, saving is still offered.
				if (_sendManager.isDemo())
				{
					return "The demo cannot save to the cloud.";
				}
			}
			catch (Exception) { }
			return null;
		}

		#region Placement offered only in development mode
		public bool FillScreenOffered { get { return GuiEnvironment.DevelopmentMode; } }

		/// <summary>
		/// Every window on one display, which is what this asks about.
		/// Nothing that cannot be on a display counts against them.
		/// </summary>
		public bool OnOneScreen(IList<object> windows)
		{
			// Windows that are not forms are skipped, so an empty list or one of no forms counts
			// as one display.
			System.Windows.Forms.Screen one = null;
			foreach (object o in windows)
			{
				Form form = o as Form;
				if (form == null)
				{
					continue;
				}
				if (one == null)
				{
					one = System.Windows.Forms.Screen.FromControl(form);
				}
				else if (!one.Equals(System.Windows.Forms.Screen.FromControl(form)))
				{
					return false;
				}
			}
			return true;
		}
		#endregion

		public void Send(Dictionary<string, byte[]> message, Action<byte[]> done)
		{
			_sendManager.SendMessage(message, delegate(byte[] body, object clientId)
				{
					// The reply is handed to the dispatcher's thread, never run on the thread that
					// received it.
					_dispatcher.BeginInvoke(new Action(delegate { done(body); }));
				}, false, null, null);
		}

		public bool SetClipboardText(string text)
		{
			try
			{
				// The clipboard can be held by another program; false lets the caller tell the
				// user to copy by hand.
				System.Windows.Forms.Clipboard.SetText(text);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// The warning text from the GUI environment, or null when the
		/// warning is off.
		/// </summary>
		public string PrivateListWarning()
		{
			if (!GuiEnvironment.WarnOnPrivateList)
			{
				return null;
			}
			return GuiEnvironment.WarnOnPrivateListMessage;
		}

		/// <summary>
		/// The classic share dialog, untouched.
		/// </summary>
		public void ShowClassicShare(string link, bool showPrivateListWarning)
		{
			try
			{
				// Any failure in the classic dialog is only logged, so sharing never brings down
				// this dialog.
				using (CollaborateForm dialog = new CollaborateForm())
				{
					dialog.ConfigString = link;
					dialog.Text = "Share this Link";
					dialog.SetCloudOptions();
					dialog.ShowWarning = showPrivateListWarning;
					dialog.ShowDialog();
				}
			}
			catch (Exception error)
			{
				Log("SaveToCloudV2 - the classic share dialog could not be shown: " + error.GetType().Name + ": " + error.Message);
			}
		}

		public void Log(string line)
		{
			try
			{
				// A given log action replaces the support log rather than adding to it; failures
				// in either are swallowed.
				if (_log != null)
				{
					_log(line);
				}
				else
				{
					SupportUploadLogger.Log(line);
				}
			}
			catch (Exception) { }
		}
	}
}
