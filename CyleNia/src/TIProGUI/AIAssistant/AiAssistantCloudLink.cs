using System;
using Newtonsoft.Json.Linq;

namespace CyleNia.TIProGUI.AIAssistant
{
    /// <summary>
    /// The AI Assistant's handling of a cloud layout link.
    /// A cloud layout link may carry two extra params, <c>target</c> and <c>dockFirstWindowPercent</c>.
    /// Parsed into <see cref="AiAssistantCloudLinkRequest"/>, these tell the assistant to open the link
    /// inside the docked Cloud-Link pane, with the first window that link opens taking that percent of
    /// the height above the assistant pane.
    /// The parsing is platform-neutral so it can be unit-tested without CefSharp / WinForms.
    /// </summary>
    public sealed class AiAssistantCloudLinkRequest
    {
        /// <summary>
        /// Held trimmed when produced by ParseRequest.
        /// </summary>
        public string Link { get; set; }
        public AiAssistantCloudLinkTarget Target { get; set; }
        /// <summary>
        /// Always within 10-90 when produced by ParseRequest, since it passes through
        /// NormalizeDockFirstWindowPercent.
        /// </summary>
        public int DockFirstWindowPercent { get; set; }
    }

    public static class AiAssistantCloudLink
    {
        /// <summary>
        /// Where a cloud layout's first window goes: above the assistant pane and taking this percent of
        /// the height between the top of the window and the assistant pane's top.
        /// </summary>
        public const int DefaultDockFirstWindowPercent = 33;
        public const int MinDockFirstWindowPercent = 10;
        public const int MaxDockFirstWindowPercent = 90;

        /// <summary>
        /// Clamp a <c>dockFirstWindowPercent</c> URL param. Only an integer JSON number inside the
        /// 10-90 range is taken as the author's value; anything else - missing, a non-number, a
        /// fractional or out-of-range number - falls back to the 33% default.
        /// </summary>
        public static int NormalizeDockFirstWindowPercent(JToken percentToken)
        {
            // A JSON 50.0 has type Float, so it falls back to the default even though its value is
            // whole.
            if (percentToken?.Type != JTokenType.Integer)
                return DefaultDockFirstWindowPercent;

            // The cast goes through long so an integer too big for int is range-checked rather
            // than overflowing; e.g. 5000000000 lands outside 10-90 and gets 33.
            var value = (long)percentToken;
            return value >= MinDockFirstWindowPercent && value <= MaxDockFirstWindowPercent ? (int)value : DefaultDockFirstWindowPercent;
        }

        /// <summary>The assistant pane's share of the height, given <see cref="DefaultDockFirstWindowPercent"/> is 33 -> 67%.</summary>
        public static double BottomShareFor(int dockFirstWindowPercent)
            => (100 - dockFirstWindowPercent) / 100.0;

        /// <summary>
        /// Where a cloud layout's Nth window (0-based, in <c>children</c> order) is placed relative to
        /// what's already docked: the first above the AI Assistant pane, the second below the first (the
        /// 33%/67% split), and any further one as a tab with the second.
        /// </summary>
        public static AiAssistantDockPlacement PlacementForDockedWindow(int windowsDockedSoFar)
        {
            // A negative count is treated like zero, so the window still becomes the first pane.
            if (windowsDockedSoFar <= 0) return AiAssistantDockPlacement.FirstPane;
            if (windowsDockedSoFar == 1) return AiAssistantDockPlacement.BelowFirst;
            // Every window from the third on returns the same placement, so all of them share a
            // tab group with the second.
            return AiAssistantDockPlacement.TabWithSecond;
        }

        /// <summary>
        /// Parse the AI Assistant's request payload - a JSON object whose field names match the URL's
        /// <c>link</c>, <c>target</c> and <c>dockFirstWindowPercent</c> params: <c>{"link":"<i>url</i>"}</c>,
        /// optionally <c>"target":"assistantDock"</c> and <c>"dockFirstWindowPercent":33</c>. Anything
        /// unrecognised defaults to <see cref="AiAssistantCloudLinkTarget.NewWindow"/> and the 33% split; a
        /// payload without a usable <c>link</c>, or one that isn't valid JSON, yields null.
        /// </summary>
        public static AiAssistantCloudLinkRequest ParseRequest(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;

            try
            {
                var request = JObject.Parse(json);
                // Only a JSON string counts; a number or object under "link" is treated as missing
                // rather than converted to text.
                var link = request["link"] is { Type: JTokenType.String } linkToken ? (string)linkToken : null;
                if (string.IsNullOrWhiteSpace(link))
                    return null;

                var targetText = request["target"] is { Type: JTokenType.String } targetToken ? (string)targetToken : null;
                // Trimmed and case-insensitive, so " AssistantDock " still selects the docked
                // pane; any other text, or a non-string target, gives NewWindow.
                var openInDockedPane = string.Equals(targetText?.Trim(), "assistantDock",
                    StringComparison.OrdinalIgnoreCase);

                return new AiAssistantCloudLinkRequest
                {
                    Link = link.Trim(),
                    Target = openInDockedPane ? AiAssistantCloudLinkTarget.AssistantDock : AiAssistantCloudLinkTarget.NewWindow,
                    DockFirstWindowPercent = NormalizeDockFirstWindowPercent(request["dockFirstWindowPercent"])
                };
            }
            catch (Exception)
            {
                // Any parse failure, including a JSON array or scalar at the top level, is
                // reported as no request rather than thrown to the caller.
                return null;
            }
        }

        /// <summary>
        /// A link naming <c>Cloud.html</c> or carrying a <c>code=</c> param is a cloud link;
        /// anything else, a null link included, is a collaborate link.
        /// </summary>
        public static AiAssistantCloudLinkKind Classify(string link)
        {
            var text = link ?? "";
            // Substring matches, so "Cloud.html" or "code=" anywhere in the link, including a
            // fragment or another param name ending in "code=", classifies it as cloud.
            var isCloudPage = text.IndexOf("Cloud.html", StringComparison.OrdinalIgnoreCase) >= 0;
            var hasCode = text.IndexOf("code=", StringComparison.OrdinalIgnoreCase) >= 0;
            return isCloudPage || hasCode ? AiAssistantCloudLinkKind.Cloud : AiAssistantCloudLinkKind.Collaborate;
        }
    }
}
