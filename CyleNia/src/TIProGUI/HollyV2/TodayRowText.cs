using System;
using System.Globalization;
using System.Linq;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>One of today's signals, already turned into the words, figures and tones shown for it.</summary>
    public sealed class TodayRowText
    {
        public string Id { get; private set; }
        public string Symbol { get; private set; }
        public string Badge { get; private set; }
        public string SubLine { get; private set; }     // company · strategy
        public bool IsLong { get; private set; }
        public string SideText { get; private set; }

        public string Entry { get; private set; }
        public string EntryHm { get; private set; }
        public string Last { get; private set; }
        public string Stop { get; private set; }
        public string Mins { get; private set; }
        public string MinsNote { get; private set; }

        public string Change { get; private set; }
        public string ChangePercent { get; private set; }
        public Tone ChangeTone { get; private set; }
        public string Pnl { get; private set; }
        public Tone PnlTone { get; private set; }

        /// <summary>The exit, or the re-entry, with its price; empty while the signal is simply on.</summary>
        public string Exit { get; private set; }

        public string StatusText { get; private set; }
        public Tone StatusTone { get; private set; }

        /// <summary>What the market pulse says to this trade, and its chip.</summary>
        public PulseCue Cue { get; private set; }
        public string CueText { get; private set; }
        public Tone CueTone { get; private set; }

        public string ToolTip { get; private set; }

        /// <summary>Every displayed string joined: two rows that render the same have the same Key.</summary>
        public string Key { get; private set; }

        /// <summary>
        /// Formats one signal at <paramref name="nowEt"/>. The pulse cue goes to the signal only
        /// when it is on; near the close (<paramref name="fork"/>) an open winner reads as the
        /// close decision it waits for.
        /// </summary>
        public static TodayRowText From(TodaySignal s, DateTime nowEt, PulseState pulse, TodaySignal newest, bool fork, HollySize size)
        {
            double pnl = s.HasMark ? s.NetPnl(size ?? new HollySize()) : 0;
            var t = new TodayRowText
            {
                Id = s.Id,
                Symbol = s.Symbol,
                Badge = BadgeOf(s.Symbol),
                IsLong = s.IsLong,
                SideText = s.IsLong ? "LONG" : "SHORT",
                SubLine = string.Join(" · ", new[] { s.Company, s.StrategyName }.Where(x => !string.IsNullOrEmpty(x))),
                Entry = HollyMath.Price(s.Entry),
                EntryHm = HollyTimeDisplay.User(s.EntryTime).ToString("HH:mm", CultureInfo.InvariantCulture),
                Last = s.HasMark ? HollyMath.Price(s.Mark) : "—",
                Stop = HollyMath.Price(s.Stop),
                Mins = HollyMath.FormatMinutes(s.MinutesOn(nowEt)),
                MinsNote = s.MinutesNote,
                Change = s.HasMark ? HollyMath.SignedDollars(s.Change) : "—",
                ChangePercent = s.HasMark ? HollyMath.SignedPercent(s.ChangePercent) : "—",
                ChangeTone = s.HasMark ? HistRowText.ToneOf(s.ChangePercent) : Tone.Flat,
                Pnl = s.HasMark ? HollyMath.SignedWholeDollars(pnl) : "—",
                PnlTone = s.HasMark ? PnlToneOf(pnl) : Tone.Flat,
                Exit = ExitText(s),
            };
            t.StatusText = StatusOf(s, fork, out Tone statusTone);
            t.StatusTone = statusTone;
            bool isNewest = newest != null && ReferenceEquals(newest, s);
            t.Cue = PulseRules.CueFor(pulse, s.IsLong, s.IsOn, isNewest);
            t.CueText = PulseRules.ChipText(t.Cue);
            t.CueTone = t.Cue == PulseCue.WithYou ? Tone.Gain : t.Cue == PulseCue.None ? Tone.Flat : Tone.Amber;
            t.ToolTip = s.Symbol + (string.IsNullOrEmpty(s.Company) ? "" : " · " + s.Company)
                + (string.IsNullOrEmpty(s.StrategyName) ? "" : "\n" + s.StrategyName)
                + "\nEntered " + t.EntryHm + " at " + t.Entry + " · stop " + t.Stop;
            t.Key = string.Join("|", new[] { t.Id, t.Symbol, t.SubLine, t.SideText, t.Entry, t.EntryHm, t.Last, t.Stop, t.Mins, t.MinsNote,
                                              t.Change, t.ChangePercent, t.Pnl, t.Exit, t.StatusText, t.CueText, t.ToolTip });
            return t;
        }

        /// <summary>The letters on a logo's stand-in: the first two letters or digits of the name, upper case.</summary>
        public static string BadgeOf(string name)
        {
            string letters = new string((name ?? "").Where(char.IsLetterOrDigit).Take(2).ToArray());
            return letters.Length == 0 ? "?" : letters.ToUpperInvariant();
        }

        /// <summary>
        /// A P/L's tone. Under half a dollar either way is Flat, matching the whole-dollar display.
        /// </summary>
        public static Tone PnlToneOf(double pnl)
        {
            return Math.Abs(pnl) < 0.5 ? Tone.Flat : pnl > 0 ? Tone.Gain : Tone.Loss;
        }

        private static string ExitText(TodaySignal s)
        {
            switch (s.Status)
            {
                case TodayStatus.Reentered:
                    return s.ReentryPrice.HasValue ? "Re-entered " + HollyMath.Price(s.ReentryPrice) : "Re-entered";
                case TodayStatus.Stopped:
                case TodayStatus.Closed:
                case TodayStatus.ClosedEod:
                    return s.ExitPrice.HasValue ? "Out " + HollyMath.Price(s.ExitPrice) : "Out";
                default:
                    return "";
            }
        }

        private static string StatusOf(TodaySignal s, bool fork, out Tone tone)
        {
            switch (s.Status)
            {
                case TodayStatus.Stopped: tone = Tone.Loss; return "Stopped";
                case TodayStatus.Closed: tone = Tone.Flat; return "Closed";
                case TodayStatus.ClosedEod: tone = Tone.Flat; return "Closed at the close";
                case TodayStatus.Reentered: tone = Tone.Blue; return "Re-entered";
                case TodayStatus.Carried: tone = Tone.Blue; return "Carried";
                default:
                    if (fork && s.IsOpenWinner) { tone = Tone.Amber; return "Exit or stay?"; }
                    tone = Tone.Gain;
                    return "Open";
            }
        }
    }
}
