using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// Walking the AI calls on this symbol with the previous and next buttons, and the AI-only view.
    /// </summary>
    public partial class ChartV2View
    {
        /// <summary>True while the chart shows the AI calls only.</summary>
        public bool AiTradesOnly { get { return _aiOnly; } }

        /// <summary>
        /// The AI-only toolbar checkbox.
        ///
        /// On its own it just turns the calls on - it is the same switch AI on/off throws. The step
        /// strip appears only for AiTrade-Only, where walking the calls is the way you look at them.
        /// </summary>
        private void InitAiOnly()
        {
            // The checkbox passes the current Fills setting through, so only the AI part of the
            // trade state changes.
            AiOnlyBox.Click += (_, __) => SetTradeFlags(_tradeState.Fills, AiOnlyBox.IsChecked == true);
            SyncAiBox();
            AiPrevButton.Click += (_, __) => StepAi(-1);
            AiNextButton.Click += (_, __) => StepAi(1);
            // Restoring a saved AI-only state sets the flags directly rather than through
            // SetAiTradesOnly, so none of its rebuilds run here; the fit waits for the bars.
            if (_tradeState.AiOnly) { _aiOnly = _aiOnlyFitPending = true; _canvas.AiOnlyView = true; }
        }

        /// <summary>The checkbox follows AI.</summary>
        private void SyncAiBox() { AiOnlyBox.IsChecked = _tradeState.Ai; }

        /// <summary>
        /// Turns AiTrade-Only on and off.
        ///
        /// On turns on the one thing it cannot work without, the calls themselves; off hands them
        /// back if it was what turned them on.
        /// </summary>
        public void SetAiTradesOnly(bool on)
        {
            // A repeated value or a disposed view returns at once, so the rebuild chain below runs
            // only on a real change.
            if (on == _aiOnly || _disposed) return;
            _aiOnly = on;
            _tradeState.AiOnly = on;
            _canvas.AiOnlyView = on;
            if (on)
            {
                // Remembered so that leaving gives back only what entering took; an AI switch the
                // user had already set stays on.
                _aiOnlyTurnedAiOn = !_tradeState.Ai;
                if (_aiOnlyTurnedAiOn) { _tradeState.Ai = true; FollowAi(); }
                _aiOnlyFitPending = true;
                FitAiOnly();
            }
            else
            {
                _aiOnlyFitPending = false;               // leaving before the fit lands - do not fit afterwards
                // AI is turned off again only when this view turned it on.
                if (_aiOnlyTurnedAiOn) { _tradeState.Ai = false; FollowAi(); }
                _aiOnlyTurnedAiOn = false;
            }
            SyncAiBox();
            // The step index points into the call list of one view, so it is reset rather than
            // carried over.
            _aiStep = -1; _canvas.AiFocus = null;        // a walk does not carry across the two views
            UpdateAiStep();
            RebuildFlags();                              // AI Exit flags are left out only in the AI-only view
            ApplyLinkedTrade();
            RebuildTradeLines();
            UpdateTiWaveBar();
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Brings the newest AI call into view, once.
        ///
        /// It waits until the bars are in; after that it is one-shot, and what you scroll to
        /// afterwards is left where you put it.
        /// </summary>
        private void FitAiOnly()
        {
            // Returns while no fit is pending, which keeps the fit to one per entry into the view.
            if (!_aiOnly || !_aiOnlyFitPending || _disposed) return;
            AiTrade newest = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderByDescending(
                System.Linq.Enumerable.Where(_aiTrades, t => t != null && t.EntryTimeT > 0), t => t.EntryTimeT));
            // With no dated call or no bars yet the flag stays set, so a later call can still fit.
            if (newest == null || _bars.Count == 0) return;
            // Cleared before scrolling so that a re-entrant call cannot fit twice.
            _aiOnlyFitPending = false;
            BringAiCallIntoView(newest);
        }

        /// <summary>Scrolls so a call's slot is on screen, without resizing the view.</summary>
        private void BringAiCallIntoView(AiTrade call)
        {
            if (_bars.Count == 0 || _disposed) return;
            double slot = _axis.SlotOf(call.EntryTimeT);
            double first = _canvas.View.FirstVisibleSlot, last = _canvas.View.LastVisibleSlot;
            // A slot below zero is not on the axis. A call already in view is left alone; "first +
            // 1" treats a slot that is only partly at the left edge as off screen.
            if (slot < 0 || (slot >= first + 1 && slot <= last)) return;
            // _suppress is held while the scroll runs, and the finally block clears it even if the
            // scroll throws.
            _suppress = true;
            // The call lands eight slots in from the left edge: slot 40.6 gives first slot 32, and
            // a slot under 8 gives 0.
            try { _canvas.ScrollKeepingZoom(Math.Max(0, Math.Floor(slot) - 8)); }
            finally { _suppress = false; }
        }

        /// <summary>The calls the strip walks, oldest first.</summary>
        private List<AiTrade> AiCalls()
        {
            // Calls with no time or no price cannot be placed on a bar, so they are not walked.
            return _aiTrades.Where(t => t != null && t.EntryTimeT > 0 && t.EntryPrice > 0)
                .OrderBy(t => t.EntryTimeT).ToList();
        }

        private void StepAi(int delta)
        {
            List<AiTrade> calls = AiCalls();
            // The step moves even outside the AI-only view, but only that view focuses and
            // scrolls.
            _aiStep = AiSignalMath.Step(calls.Count, _aiStep, delta);
            if (!_aiOnly || _aiStep < 0 || _disposed) return;
            AiTrade focus = calls[_aiStep];
            _canvas.AiFocus = focus;
            UpdateAiStep();
            BringAiCallIntoView(focus);
        }

        /// <summary>Pins the walk to the same call after the flags are rebuilt - without moving.</summary>
        private void FollowAiStep()
        {
            AiTrade was = _canvas.AiFocus;
            List<AiTrade> calls = AiCalls();
            // Calls are matched by symbol, time and side rather than by reference, because a
            // rebuild may bring new objects for the same call.
            _aiStep = was == null ? -1 : calls.FindIndex(t => t.Symbol == was.Symbol && t.EntryTimeT == was.EntryTimeT && t.IsLong == was.IsLong);
            _canvas.AiFocus = _aiStep < 0 ? null : calls[_aiStep];
            UpdateAiStep();
        }

        private void UpdateAiStep()
        {
            int total = AiCalls().Count;
            // With nothing picked the counter shows the newest call: 5 calls and no step shows
            // "5/5". With no calls it shows "0/0" and both buttons are off.
            int shown = _aiStep < 0 || _aiStep >= total ? total - 1 : _aiStep;
            // A single call gives nothing to walk, so the strip stays hidden.
            _aiStepWanted = _aiOnly && total > 1;
            ApplyAiStepVisibility();
            AiStepText.Text = (shown + 1) + "/" + total;
            AiPrevButton.IsEnabled = shown > 0;
            AiNextButton.IsEnabled = shown < total - 1;
        }

        /// <summary>
        /// The strip shows over a bar and nowhere else.
        /// </summary>
        private void ApplyAiStepVisibility()
        {
            AiStepPanel.Visibility = _aiStepWanted && _aiOnBar ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
