using System;
using System.Linq;
using System.Windows.Forms;
using CyleNia.Logging;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.AssistantV2;
using CyleNia.TIProGUI.AssistantV2.Holly;
using CyleNia.TIProGUI.AIAssistant;
using CyleNia.TIProGUI.ChartV2;
using CyleNia.TIProGUI.ChannelBarV2;
using CyleNia.TIProGUI.HollyV2;
using CyleNia.TIProGUI.SymbolListEditorV2;
using CyleNia.TIProGUI.TopListV2;
using CyleNia.TIProGUI.WatchlistV2;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI.FirstRunV2 {
	/// <summary>
	/// What the first run needs from the host that asks it, so it does not reach into BridaNo to find the main window, the
	/// connection, or where the record lives.
	/// </summary>
	public sealed class FirstRunHost {
		/// <summary>
		/// A null or disposed owner makes IsDue and Rerun return false without showing anything.
		/// </summary>
		public Form Owner;
		public IConnectionMaster Connection;
		public string DataDirectory;
		/// <summary>
		/// All the actions are optional, and each one is called through ?. so a null leaves out
		/// only that one step.
		/// </summary>
		public Action OpenHollySignals;
		/// <summary>
		/// Returning true means the host has already shown the way, and the plain OpenHollySignals
		/// is then skipped.
		/// </summary>
		public Func<bool> ShowTheWayToHolly;
		public Action OpenAssistant;
		public Action OpenIdeaSurfing;
		public Action OpenChannelBar;
		public Action StepsEnded;
		/// <summary>
		/// Starts the new-user coach in the console once the welcome is answered. Null outside the live console.
		/// </summary>
		public Action StartCoach;
	}
}
