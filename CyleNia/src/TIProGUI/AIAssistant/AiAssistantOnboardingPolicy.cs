using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNia.TIProGUI.AIAssistant
{
    /// <summary>
    /// Pure decision logic for the AI Assistant's onboarding and auto-launch options: the defaults for
    /// the onboarding display and launch-on-start flags, the launch counter, and the JSON options blob
    /// (<see cref="BuildOptionsJson"/> / <see cref="ParseOptionsJson"/>) that carries both flags.
    /// </summary>
    public static class AiAssistantOnboardingPolicy
    {
        /// <summary>
        /// Bump the launch counter, capping at <see cref="int.MaxValue"/> so the count doesn't flip to a
        /// negative number on overflow. A negative count starts over at 1.
        /// </summary>
        public static int NextLaunchCount(int current)
        {
            var atCap = current == int.MaxValue;
            // A negative count restarts at 1, int.MaxValue stays put, and anything else goes up by
            // one; e.g. 4 gives 5.
            return current < 0 ? 1 : atCap ? current : current + 1;
        }

        public static bool DisplayOnboardingOrDefault(bool? hookValue)
        {
            // No stored value means onboarding stays hidden.
            return hookValue ?? false;
        }

        public static bool LaunchOnStartOrDefault(bool? hookValue)
        {
            // No stored value means the assistant opens on start.
            return hookValue ?? true;
        }

        public static int LaunchCountOrDefault(int? hookValue)
        {
            // A null or negative stored count reads as 0.
            return hookValue is >= 0 ? hookValue.Value : 0;
        }
        public static string BuildOptionsJson(bool launchAiAssistantOnStart, bool displayTiProOnboarding)
        {
            var options = new JObject
            {
                ["launchAiAssistantOnStart"] = launchAiAssistantOnStart,
                ["displayTiProOnboarding"] = displayTiProOnboarding
            };
            // Produces {"launchAiAssistantOnStart":true,"displayTiProOnboarding":false} for (true,
            // false), matching the names ParseOptionsJson reads.
            return JsonConvert.SerializeObject(options);
        }

        /// <summary>
        /// Parse the options blob back out. Missing or non-boolean names come back null so the caller's
        /// defaults apply (launch on start defaults on, onboarding display defaults off).
        /// </summary>
        public static void ParseOptionsJson(string json, out bool? launchAiAssistantOnStart, out bool? displayTiProOnboarding)
        {
            launchAiAssistantOnStart = null;
            displayTiProOnboarding = null;
            if (string.IsNullOrWhiteSpace(json))
                return;

            JObject options;
            try
            {
                // JObject.Parse also throws JsonReaderException for a top-level array, which is a
                // JsonException, so that input leaves both outputs null too.
                options = JObject.Parse(json);
            }
            catch (JsonException)
            {
                return;
            }

            launchAiAssistantOnStart = ReadBool(options, "launchAiAssistantOnStart");
            displayTiProOnboarding = ReadBool(options, "displayTiProOnboarding");
        }

        /// <summary>
        /// A string "true" is not Boolean and reads as null, so the caller's default applies.
        /// </summary>
        private static bool? ReadBool(JObject options, string name)
            => options.TryGetValue(name, out var token) && token.Type == JTokenType.Boolean ? (bool)token : null;
    }
}
