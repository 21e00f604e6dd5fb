using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CyleNia.TIProGUI.HollyV2 {
	/// <summary>
	/// Click a number field's text to select all — editing's first action is replacing the old value,
	/// so the selection itself is the affordance. A click into an unfocused field focuses it and selects
	/// everything, and that click goes no further (a caret must not land under a select-all); in a field
	/// that already has focus, a single click places the caret and a multi-click selects all.
	/// Keyboard focus arriving any other way also selects all.
	/// </summary>
	public static class SelectAllBehavior {
		public static readonly DependencyProperty OnEditProperty =
			DependencyProperty.RegisterAttached("OnEdit", typeof(bool), typeof(SelectAllBehavior),
				new PropertyMetadata(false, OnOnEditChanged));

		public static bool GetOnEdit(DependencyObject o) => (bool)o.GetValue(OnEditProperty);
		public static void SetOnEdit(DependencyObject o, bool value) => o.SetValue(OnEditProperty, value);

		public enum ClickAction { Place, FocusAndSelectAll, SelectAll }

		/// <summary>The whole rule, framework-free.</summary>
		/// <param name="fieldHasFocus">Keyboard focus inside the field when the click landed.</param>
		public static ClickAction ActionFor(bool fieldHasFocus, int clickCount) {
			// Any click into an unfocused field selects all, whatever the click count.
			if (!fieldHasFocus) return ClickAction.FocusAndSelectAll;
			return clickCount >= 2 ? ClickAction.SelectAll : ClickAction.Place;
		}

		static void OnOnEditChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			// Only a TextBox gets the behaviour; on any other element the property has no effect.
			if (!(d is TextBox tb)) return;
			// Handlers are always removed first, so turning the property on twice never attaches
			// them twice.
			tb.PreviewMouseLeftButtonDown -= OnMouseDown;
			tb.GotKeyboardFocus -= OnGotKeyboardFocus;
			// Turning the property off stops after the removal, leaving the box unhooked.
			if (!(bool)e.NewValue) return;
			tb.PreviewMouseLeftButtonDown += OnMouseDown;
			tb.GotKeyboardFocus += OnGotKeyboardFocus;
		}

		static void OnMouseDown(object sender, MouseButtonEventArgs e) {
			var tb = (TextBox)sender;
			// IsKeyboardFocusWithin is read before this click's own focus change, so it reflects
			// the field's state when the click landed.
			switch (ActionFor(tb.IsKeyboardFocusWithin, e.ClickCount)) {
				case ClickAction.FocusAndSelectAll:
					tb.Focus();       // focus FIRST: a select-all before the widget owns focus is undone when it arrives
					tb.SelectAll();
					e.Handled = true; // and the caret must not land under the selection
					break;
				case ClickAction.SelectAll:
					tb.SelectAll();
					e.Handled = true; // keep the selection from being replaced by the click's own handling
					break;
			}
		}

		/// <summary>
		/// This also fires after a mouse click focuses the field, where select-all has already run;
		/// a second SelectAll changes nothing.
		/// </summary>
		static void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) =>
			((TextBox)sender).SelectAll(); // tab arrival and programmatic focus
	}
}
