using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Media;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.ToolbarV2 {
	/// <summary>
	/// A card that lets the user pick the accent color of the toolbar's theme from a row of swatches.
	/// </summary>
	public sealed class AccentCard : UserControl {
		/// <summary>
		/// True while Sync sets the swatches, so the Checked handlers do not write the accent back
		/// to the theme.
		/// </summary>
		bool _syncing;
		readonly List<RadioButton> _swatches = new List<RadioButton>();

		public AccentCard() {
			Resources.MergedDictionaries.Add(new ModernControlStyles());
			FontFamily = new FontFamily("Segoe UI");
			FontSize = 12;
			SetResourceReference(Control.ForegroundProperty, "TextBrush");
			TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
			UseLayoutRounding = true;
			SnapsToDevicePixels = true;

			Style swatchStyle = (Style)FindResource("Mc.Swatch");
			StackPanel stack = new StackPanel();
			stack.Children.Add(Text("ACCENT COLOR", "Mc.SectionLabel", null));
			TextBlock description = Text("What is switched on or chosen, in every window that follows the toolbar's colors.", null, "TextMutedBrush");
			description.TextWrapping = TextWrapping.Wrap;
			description.MaxWidth = 232;
			description.Margin = new Thickness(0, 6, 0, 8);
			stack.Children.Add(description);

			WrapPanel swatches = new WrapPanel { MaxWidth = 232 };
			foreach (ModernAccent accent in ModernAccent.All) {
				// A copy for each swatch, so each handler holds its own accent.
				ModernAccent chosen = accent;
				RadioButton swatch = new RadioButton {
					GroupName = "ToolbarAccent",
					Style = swatchStyle,
					Tag = accent,
					ToolTip = accent.Name,
					Background = new SolidColorBrush(accent.Color)
				};
				AutomationProperties.SetName(swatch, accent.Name);
				swatch.Checked += (s, e) => {
					// Clicking the swatch already in use does not set the theme again, and that
					// would raise Changed.
					if (_syncing || ModernThemeService.Accent == chosen.Color) return;
					ModernThemeService.Set(ModernThemeService.Current, chosen.Color);
				};
				_swatches.Add(swatch);
				swatches.Children.Add(swatch);
			}
			stack.Children.Add(swatches);

			TextBlock padlockNote = Text("A window with its padlock closed keeps its own colors.", null, "TextMutedBrush");
			padlockNote.TextWrapping = TextWrapping.Wrap;
			padlockNote.MaxWidth = 232;
			padlockNote.Margin = new Thickness(0, 8, 0, 0);
			stack.Children.Add(padlockNote);

			Border card = new Border {
				Margin = new Thickness(0, 0, 10, 12),
				Padding = new Thickness(14, 12, 14, 12),
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(8),
				Effect = new System.Windows.Media.Effects.DropShadowEffect {
					Color = Colors.Black,
					Opacity = 0.38,
					BlurRadius = 14,
					ShadowDepth = 3,
					Direction = 270
				},
				Child = stack
			};
			card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
			card.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
			Content = card;

			// Registered here so the card has the theme's brushes before it is loaded; Unloaded
			// undoes this.
			ModernThemeService.Register(Resources);
			Sync();
			ModernThemeService.Changed += OnChanged;
			Unloaded += (s, e) => {
				ModernThemeService.Changed -= OnChanged;
				ModernThemeService.Unregister(Resources);
			};
			Loaded += (s, e) => {
				// Loaded can come after Unloaded when the card is shown again; unregistering and
				// unsubscribing first keeps a single registration and a single handler.
				ModernThemeService.Unregister(Resources);
				ModernThemeService.Register(Resources);
				ModernThemeService.Changed -= OnChanged;
				ModernThemeService.Changed += OnChanged;
				Sync();
			};
		}

		static TextBlock Text(string text, string styleKey, string brushKey) {
			TextBlock block = new TextBlock { Text = text };
			if (styleKey != null)
				block.SetResourceReference(FrameworkElement.StyleProperty, styleKey);
			if (brushKey != null)
				block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
			return block;
		}

		void OnChanged(object sender, EventArgs e) {
			// Changed may be raised off the UI thread; swatches are set only on their own
			// dispatcher.
			if (!Dispatcher.CheckAccess()) {
				Dispatcher.BeginInvoke(new Action(Sync));
				return;
			}
			Sync();
		}

		/// <summary>Checks the swatch of the theme's current accent.</summary>
		public void Sync() {
			// The earlier value is restored rather than false, so a nested Sync does not clear the
			// flag early.
			bool wasSyncing = _syncing;
			_syncing = true;
			try {
				foreach (RadioButton swatch in _swatches)
					swatch.IsChecked = ((ModernAccent)swatch.Tag).Color == ModernThemeService.Accent;
			} finally {
				_syncing = wasSyncing;
			}
		}
	}

	/// <summary>
	/// How many open windows are showing their charts in 2D or 3D, and what the toolbar's 3D switch says about that.
	/// </summary>
	public sealed class ThreeDOverview {
		public ThreeDOverview(int flat, int solid) {
			Flat = flat;
			Solid = solid;
		}

		/// <summary>Windows showing a 2D view that has a 3D view it could switch to.</summary>
		public int Flat { get; }
		/// <summary>Windows already showing their solid view.</summary>
		public int Solid { get; }
		public int Count => Flat + Solid;
		public bool Any => Count > 0;
		/// <summary>
		/// With no windows neither is true, so the switch reads "3D".
		/// </summary>
		public bool AllSolid => Any && Flat == 0;

		/// <summary>What the switch says to someone scanning it: the word it is, not what it would do.</summary>
		public string Word => AllSolid ? "2D" : "3D";

		/// <summary>What happens when it is clicked, and how many windows that is.</summary>
		public string Tip {
			get {
				if (!Any) return "3D: no open window has a 3D view to switch right now (a chart in candles, a stock race, a treemap)";
				string count = Count == 1 ? "1 window" : Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " windows";
				if (AllSolid) return "2D: lay " + count + " flat again";
				if (Solid == 0) return "3D: stand " + count + " up in 3D";
				// Mixed: e.g. 2 flat and 1 solid gives "1 of 3 windows are in 3D".
				return "3D: " + Solid.ToString(System.Globalization.CultureInfo.InvariantCulture) + " of " + count + " are in 3D; stand the rest up too";
			}
		}
	}
}
