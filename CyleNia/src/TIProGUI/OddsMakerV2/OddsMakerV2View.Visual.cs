using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// The picture of the setup on the setup page: the drawn day with its grips, the chips that
    /// open the editors, the pill rows, the trade estimate, and the run shown in place.
    /// </summary>
    public partial class OddsMakerV2View
    {
        private ColumnDefinition _inlineWinners;
        private ColumnDefinition _inlineLosers;
        private ColumnDefinition _inlineRest;

        private UIElement BuildVisualSetup()
        {
            var col = new StackPanel();

            // The chips: each opens its editor in one shared pop-up under it.
            _chipPopup = new Popup { StaysOpen = false, AllowsTransparency = true, Placement = PlacementMode.Bottom };
            var chips = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            AddChip(chips, "Strategy", "ChipStrategy", StrategyEditor);
            AddChip(chips, "Side", "ChipSide", DirectionEditor);
            AddChip(chips, "Entries start", "ChipStart", () => TimeEditor(true));
            AddChip(chips, "Entries end", "ChipEnd", () => TimeEditor(false));
            AddChip(chips, "Exit", "ChipExit", ExitEditor);
            AddChip(chips, "Test days", "ChipDays", DaysEditor);
            AddChip(chips, "Trade size", "ChipSize", SizeEditor);
            col.Children.Add(chips);
            col.Children.Add(_chipPopup);

            _picture = new OmSetupPicture { Height = 330, SessionMinutes = SessionMinutes, MarketOpen = MarketOpen, Setup = _s.Setup };
            AutomationProperties.SetAutomationId(_picture, "SetupPicture");
            // Dragging a grip on the picture is an edit like any other.
            _picture.Edited += ApplyVisualEdit;
            var pictureCard = new Border { Child = _picture };
            _pictureCard = pictureCard;
            col.Children.Add(pictureCard);

            // The run in place, instead of the picture, while a test started here runs.
            var inline = new StackPanel { Visibility = Visibility.Collapsed };
            _inlineStatus = Muted("", 13);
            inline.Children.Add(_inlineStatus);
            var bar = new Grid { Height = 6, Margin = new Thickness(0, 6, 0, 6) };
            _inlineWinners = new ColumnDefinition { Width = new GridLength(0.0001, GridUnitType.Star) };
            _inlineLosers = new ColumnDefinition { Width = new GridLength(0.0001, GridUnitType.Star) };
            _inlineRest = new ColumnDefinition { Width = new GridLength(100, GridUnitType.Star) };
            bar.ColumnDefinitions.Add(_inlineWinners);
            bar.ColumnDefinitions.Add(_inlineLosers);
            bar.ColumnDefinitions.Add(_inlineRest);
            var won = new Border();
            won.SetResourceReference(Border.BackgroundProperty, "GainBrush");
            var lost = new Border();
            lost.SetResourceReference(Border.BackgroundProperty, "LossBrush");
            Grid.SetColumn(lost, 1);
            var rest = new Border();
            rest.SetResourceReference(Border.BackgroundProperty, "LineBrush");
            Grid.SetColumn(rest, 2);
            bar.Children.Add(won);
            bar.Children.Add(lost);
            bar.Children.Add(rest);
            inline.Children.Add(bar);
            _inlineMoney = new TextBlock { FontSize = 22, FontWeight = FontWeights.SemiBold };
            inline.Children.Add(_inlineMoney);
            _inlineCurve = new OmEquityCurve { Live = true, Height = 220, EmptyText = "The curve starts with the first trade." };
            inline.Children.Add(_inlineCurve);
            AutomationProperties.SetAutomationId(inline, "InlineRun");
            _inlineRun = inline;
            col.Children.Add(inline);

            _pillRows = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            col.Children.Add(_pillRows);
            _estimateText = Muted("", 12);
            _estimateText.TextWrapping = TextWrapping.Wrap;
            _estimateText.Margin = new Thickness(0, 4, 0, 0);
            AutomationProperties.SetAutomationId(_estimateText, "SetupEstimate");
            col.Children.Add(_estimateText);

            RefreshVisual();
            return Card(col);
        }

        private void AddChip(WrapPanel chips, string text, string id, Func<UIElement> editor)
        {
            var chip = new Button { Content = text + " ▾", Style = S("Mc.PillSmall"), Focusable = false, Margin = new Thickness(0, 0, 6, 6) };
            AutomationProperties.SetAutomationId(chip, id);
            chip.Click += (s, e) =>
            {
                if (AutoWorking) { ShowToast("The work is still going. Stop it first, or wait for it to finish."); return; }
                _chipPopup.Child = Card(editor(), new Thickness(0));
                _chipPopup.PlacementTarget = chip;
                _chipPopup.IsOpen = true;
            };
            chips.Children.Add(chip);
        }

        /// <summary>The picture, the pills and the estimate drawn again from the stored setup.</summary>
        private void RefreshVisual()
        {
            if (_pillRows == null) return;
            OmSetup s = _s.Setup;
            if (_picture != null)
            {
                _picture.SessionMinutes = SessionMinutes;
                _picture.MarketOpen = MarketOpen;
                _picture.Setup = s;
            }
            BuildPillRows(s);
            RefreshEstimate(s);
        }

        /// <summary>
        /// An edit made on the picture, a pill or an editor: the setup is normalised to the test
        /// limits, stored, and everything that shows it is drawn again.
        /// </summary>
        private void ApplyVisualEdit(OmSetup edited)
        {
            if (edited == null) return;
            if (AutoWorking) { ShowToast("The work is still going. Stop it first, or wait for it to finish."); return; }
            _s.Setup = edited.Normalized(MaxTestDays, SessionMinutes);
            SyncSetupFromModel();
            RefreshSentence();
            RaiseSettingsChanged();
        }

        /// <summary>The heading of an editor in the chip pop-up.</summary>
        private TextBlock EditorTitle(string text)
        {
            return new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6), TextTrimming = TextTrimming.CharacterEllipsis };
        }

        /// <summary>One choice in an editor: checked when it is what the setup says; a click applies its change to a copy.</summary>
        private RadioButton Choice(string text, bool on, Func<OmSetup, OmSetup> change)
        {
            var b = new RadioButton { Content = text, Style = S("Mc.PillSmall"), Focusable = false, IsChecked = on, Margin = new Thickness(0, 0, 4, 4) };
            b.Click += (s, e) =>
            {
                _chipPopup.IsOpen = false;
                ApplyVisualEdit(change(_s.Setup.Clone()));
            };
            return b;
        }

        /// <summary>The in-place run's bar: winners, losers and what is left, as SetBar splits the progress page's.</summary>
        private void SetInlineBar(double percentDone, int winners, int losers)
        {
            if (_inlineWinners == null) return;
            int trades = winners + losers;
            double winnersPart = trades == 0 ? 0 : percentDone * winners / trades;
            double losersPart = trades == 0 ? 0 : percentDone * losers / trades;
            _inlineWinners.Width = new GridLength(Math.Max(0.0001, winnersPart), GridUnitType.Star);
            _inlineLosers.Width = new GridLength(Math.Max(0.0001, losersPart), GridUnitType.Star);
            _inlineRest.Width = new GridLength(Math.Max(0.0001, 100 - winnersPart - losersPart), GridUnitType.Star);
        }
    }
}
