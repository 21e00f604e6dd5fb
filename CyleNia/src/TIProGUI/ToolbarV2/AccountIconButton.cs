/*
 * A toggle button that never changes its own IsChecked: a click, or an automation Invoke, Expand
 * or Collapse, raises a bubbling OpenChangeRequested event, and the handler decides by setting
 * IsChecked. That change runs OnChecked or OnUnchecked, which repaints and tells automation
 * clients the new expand/collapse state. Show rebuilds the whole look each time from IsChecked,
 * IsMouseOver, IsPressed and keyboard focus, fading template layers and scaling the root. The
 * layers are found in OnApplyTemplate; until then they are null and Show does nothing to them.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.ToolbarV2 {
	/// <summary>
	/// The toolbar's account button. Its open state is owned by whoever handles
	/// <see cref="OpenChangeRequested"/>; the button only asks for a change.
	/// </summary>
	public sealed class AccountIconButton : ToggleButton {
		/// <summary>
		/// The event bubbles, so an ancestor can own the open state and answer requests from any
		/// button below it.
		/// </summary>
		public static readonly RoutedEvent OpenChangeRequestedEvent =
			EventManager.RegisterRoutedEvent(nameof(OpenChangeRequested), RoutingStrategy.Bubble,
			typeof(EventHandler<OpenChangeRequestedEventArgs>), typeof(AccountIconButton));

		/// <summary>
		/// Template parts named "hover", "open", "ring" and "bright"; each is null if the template
		/// lacks it, and Fade then skips it.
		/// </summary>
		private UIElement _hover;
		private UIElement _open;
		private UIElement _ring;
		private UIElement _bright;
		private ScaleTransform _press;
		private bool _focusVisible;

		public static readonly TimeSpan ChangeLength = TimeSpan.FromMilliseconds(280);
		public static readonly TimeSpan FocusLength = TimeSpan.FromMilliseconds(350);
		public static readonly IEasingFunction Ease = CubicBezierEase.Frozen(0.22, 0.8, 0.24, 1);

		/// <summary>Whether state changes are animated; follows the system setting by default.</summary>
		public static Func<bool> AnimationsOn { get; set; } = () => SystemParameters.ClientAreaAnimation;

		/// <summary>Raised to ask for the open state to change, from a click or from automation.</summary>
		public event EventHandler<OpenChangeRequestedEventArgs> OpenChangeRequested {
			add => AddHandler(OpenChangeRequestedEvent, value);
			remove => RemoveHandler(OpenChangeRequestedEvent, value);
		}

		/// <summary>
		/// True only while the button has keyboard focus that a keyboard device brought.
		/// </summary>
		public bool IsFocusVisible => _focusVisible;

		public override void OnApplyTemplate() {
			base.OnApplyTemplate();
			_hover = GetTemplateChild("hover") as UIElement;
			_open = GetTemplateChild("open") as UIElement;
			_ring = GetTemplateChild("ring") as UIElement;
			_bright = GetTemplateChild("bright") as UIElement;
			var root = GetTemplateChild("root") as UIElement;
			// The press scales the template root around its centre.
			_press = new ScaleTransform(1, 1);
			if (root != null) {
				root.RenderTransformOrigin = new Point(0.5, 0.5);
				root.RenderTransform = _press;
			}
			// Snaps every layer to the current state, so a newly applied template does not fade in
			// from its default opacities.
			Show(animate: false);
		}

		// The button never checks itself; IsChecked is set by the handler of OpenChangeRequested.
		protected override void OnToggle() { }

		protected override void OnClick() {
			// A null IsChecked counts as closed, so the request is to open. The request is raised
			// before base.OnClick, so Click handlers run after the request's handler has had its
			// chance to set IsChecked.
			RequestOpenChange(!(IsChecked ?? false));
			base.OnClick();
		}

		protected override void OnMouseEnter(MouseEventArgs e) {
			base.OnMouseEnter(e);
			Show(animate: true);
		}

		protected override void OnMouseLeave(MouseEventArgs e) {
			base.OnMouseLeave(e);
			Show(animate: true);
		}

		protected override void OnIsPressedChanged(DependencyPropertyChangedEventArgs e) {
			base.OnIsPressedChanged(e);
			Show(animate: true);
		}

		protected override void OnChecked(RoutedEventArgs e) {
			base.OnChecked(e); Show(animate: true);
			// The old state is given as Collapsed because reaching checked means the button was
			// closed.
			RaiseExpandCollapse(System.Windows.Automation.ExpandCollapseState.Collapsed,
				System.Windows.Automation.ExpandCollapseState.Expanded);
		}

		protected override void OnUnchecked(RoutedEventArgs e) {
			base.OnUnchecked(e); Show(animate: true);
			RaiseExpandCollapse(System.Windows.Automation.ExpandCollapseState.Expanded,
				System.Windows.Automation.ExpandCollapseState.Collapsed);
		}

		protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e) {
			base.OnGotKeyboardFocus(e);
			// The focus ring shows only when focus came from the keyboard.
			_focusVisible = InputManager.Current.MostRecentInputDevice is KeyboardDevice;
			Show(animate: true);
		}

		protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e) {
			base.OnLostKeyboardFocus(e);
			_focusVisible = false;
			Show(animate: true);
		}

		/// <summary>The one place the closed picture, its hover wash, and the ring belong together.</summary>
		private void Show(bool animate) {
			// A null IsChecked counts as closed here as well.
			var open = IsChecked ?? false;
			// The hover layer shows only while the button is closed.
			var hovered = IsMouseOver && !open;
			Fade(_hover, hovered ? 1 : 0, ChangeLength, animate);
			Fade(_open, open ? 1 : 0, ChangeLength, animate);
			// The bright layer shows on hover and also stays on while the button is open.
			Fade(_bright, (IsMouseOver || open) ? 1 : 0, ChangeLength, animate);
			Fade(_ring, _focusVisible ? 1 : 0, FocusLength, animate);
			// While pressed, the root shrinks to 98% on both axes around its centre.
			var pressed = IsPressed ? 0.98 : 1;
			Move(_press, ScaleTransform.ScaleXProperty, pressed, animate);
			Move(_press, ScaleTransform.ScaleYProperty, pressed, animate);
		}

		private static void Fade(UIElement layer, double to, TimeSpan length, bool animate) {
			if (layer != null) {
				Move(layer, OpacityProperty, to, animate, length);
			}
		}

		private static void Move(IAnimatable target, DependencyProperty property, double to,
			bool animate, TimeSpan? length = null) {
			if (target == null) {
				return;
			}
			// Removing the running animation comes first. Without that, its held value would hide
			// the plain value that SetValue writes.
			if (!animate || !AnimationsOn()) {
				target.BeginAnimation(property, null);
				((DependencyObject)target).SetValue(property, to);
				return;
			}
			// The animation gives only a target value, so it starts from the current on-screen
			// value. A change that interrupts another one continues from where that one stopped.
			target.BeginAnimation(property, new DoubleAnimation(to,
				length ?? ChangeLength) { EasingFunction = Ease });
		}

		private void RaiseExpandCollapse(System.Windows.Automation.ExpandCollapseState was,
			System.Windows.Automation.ExpandCollapseState now) {
			// A peer exists only once automation has asked for one; if there is none, no event is
			// raised.
			if (UIElementAutomationPeer.FromElement(this) is AccountIconAutomationPeer peer) {
				peer.RaisePropertyChangedEvent(System.Windows.Automation.ExpandCollapsePatternIdentifiers.ExpandCollapseStateProperty, was, now);
			}
		}

		internal void RequestOpenChange(bool open) {
			RaiseEvent(new OpenChangeRequestedEventArgs(OpenChangeRequestedEvent, this, open));
		}

		protected override AutomationPeer OnCreateAutomationPeer() => new AccountIconAutomationPeer(this);
	}

	public sealed class OpenChangeRequestedEventArgs : RoutedEventArgs {
		public OpenChangeRequestedEventArgs(RoutedEvent routedEvent, object source, bool open) : base(routedEvent, source) {
			Open = open;
		}

		public bool Open { get; }

		/// <summary>
		/// The handler is called through its typed delegate rather than by late-bound invocation.
		/// </summary>
		protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget) {
			((EventHandler<OpenChangeRequestedEventArgs>)genericHandler)(genericTarget, this);
		}
	}

	public sealed class AccountIconAutomationPeer : FrameworkElementAutomationPeer, IInvokeProvider, IExpandCollapseProvider {
		public AccountIconAutomationPeer(AccountIconButton owner) : base(owner) {
		}

		private AccountIconButton Button => (AccountIconButton)Owner;

		protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore() => System.Windows.Automation.Peers.AutomationControlType.Button;

		protected override string GetClassNameCore() => nameof(AccountIconButton);

		/// <summary>
		/// If no name comes from the element, automation clients hear "Account".
		/// </summary>
		protected override string GetNameCore() => string.IsNullOrEmpty(base.GetNameCore()) ? "Account" : base.GetNameCore();

		public override object GetPattern(PatternInterface patternInterface) {
			// The peer itself answers both patterns, so a client can either toggle the button or
			// ask it to expand or collapse.
			if (patternInterface == PatternInterface.Invoke || patternInterface == PatternInterface.ExpandCollapse) {
				return this;
			}
			return base.GetPattern(patternInterface);
		}

		/// <summary>
		/// Read from IsChecked each time, so it always matches what the owner last set.
		/// </summary>
		public System.Windows.Automation.ExpandCollapseState ExpandCollapseState => (Button.IsChecked ?? false)
			? System.Windows.Automation.ExpandCollapseState.Expanded
			: System.Windows.Automation.ExpandCollapseState.Collapsed;

		/// <summary>
		/// Each of these throws when the button is disabled; otherwise it only raises a request,
		/// and the state changes if the handler sets IsChecked.
		/// </summary>
		public void Expand() { if (!IsEnabled()) { throw new System.Windows.Automation.ElementNotEnabledException(); } Button.RequestOpenChange(true); }
		public void Collapse() { if (!IsEnabled()) { throw new System.Windows.Automation.ElementNotEnabledException(); } Button.RequestOpenChange(false); }
		/// <summary>
		/// Asks for the opposite of the current state, as a click does, but it does not raise
		/// Click.
		/// </summary>
		public void Invoke() { if (!IsEnabled()) { throw new System.Windows.Automation.ElementNotEnabledException(); } Button.RequestOpenChange(!(Button.IsChecked ?? false)); }
	}
}
