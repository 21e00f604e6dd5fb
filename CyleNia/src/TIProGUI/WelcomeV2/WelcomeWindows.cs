using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.WelcomeV2
{
	/// <summary>
	/// How the Welcome window learns how to open each window.
	///
	/// Each window type registers its own opener, and a window type that is not
	/// registered simply stays out of the list until it is.
	/// </summary>
	public static class WelcomeWindows
	{
		/// <summary>
		/// Ids match without regard to case and are trimmed on the way in, so " Alert" and "alert"
		/// are the same entry.
		/// </summary>
		private static readonly Dictionary<string, Action> Openers = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Descriptions for window types outside WelcomeContent.WindowTypes, listed after the
		/// built-in ones.
		/// </summary>
		private static readonly Dictionary<string, WindowTypeInfo> Extra = new Dictionary<string, WindowTypeInfo>(StringComparer.OrdinalIgnoreCase);

		/// <summary>Connect a window type such as <c>"alert"</c> to something that opens one.</summary>
		public static void Register(string id, Action open)
		{
			// Registering an id a second time replaces the earlier opener.
			if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("a window type needs an id", "id");
			if (open == null) throw new ArgumentNullException("open");
			Openers[id.Trim()] = open;
		}

		/// <summary>
		/// Connect a window type and describe it on the Welcome page in one step, for a window
		/// that is not one of the ones described in <see cref="WelcomeContent.WindowTypes"/>.
		/// </summary>
		public static void Register(WindowTypeInfo info, Action open)
		{
			if (info == null || string.IsNullOrWhiteSpace(info.Id)) throw new ArgumentException("a window type needs an id", "info");
			// The info is stored before the opener is checked, so a null open throws after the
			// description is already kept.
			Extra[info.Id.Trim()] = info;
			Register(info.Id, open);
		}

		/// <summary>Whether this build can open that kind of window.</summary>
		public static bool CanOpen(string id)
		{
			return !string.IsNullOrWhiteSpace(id) && Openers.ContainsKey(id.Trim());
		}

		/// <returns>False when no opener has been registered yet</returns>
		public static bool Open(string id)
		{
			Action a;
			if (string.IsNullOrWhiteSpace(id) || !Openers.TryGetValue(id.Trim(), out a)) return false;
			// The opener runs on the caller's thread; any exception it throws reaches the caller.
			a();
			return true;
		}

		/// <summary>The window types that can actually be opened in this build.</summary>
		public static IReadOnlyList<WindowTypeInfo> Available()
		{
			// Built-in types come first in their fixed order; unregistered ones are left out.
			List<WindowTypeInfo> list = WelcomeContent.WindowTypes.Where(t => Openers.ContainsKey(t.Id)).ToList();
			// An extra type with the same id as a built-in one is not listed twice; the built-in
			// description wins.
			list.AddRange(Extra.Values.Where(t => Openers.ContainsKey(t.Id) && !list.Any(l => string.Equals(l.Id, t.Id, StringComparison.OrdinalIgnoreCase))));
			return list;
		}

		/// <summary>Forget everything, so a test never sees what an earlier test registered.</summary>
		public static void Clear()
		{
			Openers.Clear();
			Extra.Clear();
		}
	}
}
