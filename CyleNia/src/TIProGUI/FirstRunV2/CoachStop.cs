/*
 * Immutable records for the coach tour's content. CoachStop holds one stop's text, its target, the
 * guide side, an optional gate with label and seconds, an optional CoachWon reward and optional
 * button labels. CoachWon holds a reward's title, words and badge.
 */
using System;

namespace CyleNia.TIProGUI.FirstRunV2
{
    public sealed class CoachWon
    {
        public CoachWon(string title, string words, string badge)
        {
            Title = title ?? "";
            Words = words ?? "";
            Badge = badge ?? "";
        }

        public string Title { get; }
        public string Words { get; }
        public string Badge { get; }
    }

    public sealed class CoachStop
    {
        /// <summary>
        /// Only id, title, words, target and side are required; the rest default to no gate, no
        /// reward and no custom labels.
        /// </summary>
        public CoachStop(string id, string title, string words, CoachTarget target, GuideSide side,
            CoachGate gate = CoachGate.None, string gateLabel = null, int gateSeconds = 0, CoachWon won = null,
            string nextLabel = null, string skipLabel = null)
        {
            Id = id ?? "";
            Title = title ?? "";
            Words = words ?? "";
            Target = target;
            Side = side;
            Gate = gate;
            GateLabel = gateLabel;
            // Negative seconds are clamped to zero; labels and the reward stay null when not
            // given, unlike the text fields, which become empty strings.
            GateSeconds = Math.Max(0, gateSeconds);
            Won = won;
            NextLabel = nextLabel;
            SkipLabel = skipLabel;
        }

        public string Id { get; }
        public string Title { get; }
        public string Words { get; }
        public CoachTarget Target { get; }
        public GuideSide Side { get; }
        public CoachGate Gate { get; }
        public string GateLabel { get; }
        public int GateSeconds { get; }
        public CoachWon Won { get; }
        public string NextLabel { get; }
        public string SkipLabel { get; }
    }
}
