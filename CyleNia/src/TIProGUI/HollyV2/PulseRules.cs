/*
 * Maps the pulse's bias to a cue for one trade and to the fixed texts that show it. CueFor picks
 * the cue and ChipText renders it. BiasChip, Coach and CoachBar render the state itself, each
 * mapping an Unknown bias to its own fallback.
 */
using System.Globalization;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>What the market pulse says to a trade, and the texts that show it.</summary>
    public static class PulseRules
    {
        /// <summary>A negative pulse warns against a long, a positive one against a short;
        /// a positive pulse backs only the newest open long.</summary>
        public static PulseCue CueFor(PulseState pulse, bool isLong, bool isOn, bool isNewestOpenLong)
        {
            // When the cue is switched off, no pulse produces one.
            if (!isOn)
                return PulseCue.None;
            switch (pulse.Bias)
            {
                // With a positive pulse, every short is told to wait, but among longs only the
                // newest open one is told WithYou; older longs get no cue.
                case PulseBias.Positive:
                    if (!isLong)
                        return PulseCue.WaitShort;
                    return isNewestOpenLong ? PulseCue.WithYou : PulseCue.None;
                case PulseBias.Negative:
                    // A negative pulse flags longs only; a short gets no cue, not a supporting
                    // one.
                    return isLong ? PulseCue.WaitLong : PulseCue.None;
                default:
                    // Neutral and Unknown give no cue.
                    return PulseCue.None;
            }
        }

        public static string ChipText(PulseCue cue)
        {
            switch (cue)
            {
                case PulseCue.WaitLong: return "Wait · pulse vs long";
                case PulseCue.WaitShort: return "Wait · pulse vs short";
                case PulseCue.WithYou: return "Pulse with you";
                default: return "";
            }
        }

        public static string BiasChip(PulseState pulse)
        {
            switch (pulse.Bias)
            {
                case PulseBias.Negative:
                    // LeadingPercent is the larger share, rounded. For example, 37 positive
                    // against 63 negative reads "Pulse · Negative 63%". The invariant culture
                    // keeps the number's format the same in every locale.
                    return "Pulse · Negative " + pulse.LeadingPercent.ToString(CultureInfo.InvariantCulture) + "%";
                case PulseBias.Positive:
                    return "Pulse · Positive " + pulse.LeadingPercent.ToString(CultureInfo.InvariantCulture) + "%";
                case PulseBias.Neutral:
                    // Neutral means neither share passes 50, so the text states 50% outright
                    // instead of computing it.
                    return "Pulse · Even 50%";
                default:
                    // Reached for Unknown, that is, before any counts arrive.
                    return "Pulse · Gathering";
            }
        }

        public static string Coach(PulseState pulse)
        {
            switch (pulse.Bias)
            {
                case PulseBias.Negative: return "New longs: Wait — pulse is negative";
                case PulseBias.Positive: return "Pulse supports longs";
                case PulseBias.Neutral: return "Pulse is even — no edge either way";
                default: return "Counting New Highs and New Lows…";
            }
        }

        public static string CoachBar(PulseState pulse)
        {
            switch (pulse.Bias)
            {
                case PulseBias.Negative: return "Market Pulse is negative — consider waiting on new long signals";
                case PulseBias.Positive: return "Market Pulse is positive — the pulse supports new longs";
                // Neutral and Unknown leave the bar empty.
                default: return "";
            }
        }
    }
}
