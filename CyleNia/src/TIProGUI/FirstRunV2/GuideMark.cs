using System;
using System.Drawing;

namespace CyleNia.TIProGUI.FirstRunV2
{
    /// <summary>What a guide pointer says and where it sits against the thing it points at.</summary>
    public sealed class GuideMark
    {
        public GuideMark(GuideTarget target, GuideSide side, string step, string words)
        {
            Target = target;
            Side = side;
            Step = step;
            Words = words;
        }

        public GuideTarget Target { get; }
        public GuideSide Side { get; }

        /// <summary>The heading.</summary>
        public string Step { get; }

        /// <summary>The sentence under the heading.</summary>
        public string Words { get; }
    }

    /// <summary>
    /// The pointer a guide shows on the screen: a ring round the target and a bubble with
    /// the mark's words beside it.
    /// </summary>
    public interface IGuideView : IDisposable
    {
        /// <summary>Raised when the user puts the pointer away.</summary>
        event Action Dismissed;

        /// <summary>Shows the pointer at a target, in screen pixels, kept inside the work area.</summary>
        void Show(Rectangle target, GuideMark mark, Rectangle workArea);

        void Hide();
    }
}
