/*
 * Builds the settings each assistant screen runs with and the example prompts it offers. Three
 * static factories fill a profile. Full is for the main window, with the side panel and one help
 * group. ForWelcome is for the welcome window, with no side panel and no examples.
 * ForConfiguration is for describing an alert or a top list: it fixes the AIService, sends the
 * current setup and shows one example group of that kind. Heading is worked out from
 * IsConfiguration and Kind, so it agrees with the placeholder ForConfiguration picked.
 */
using System.Collections.Generic;
using CyleNia.ZenbeLio.Configuration;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>
    /// A named set of example prompts shown together. Examples holds the params array as passed, so
    /// a group built with no examples has an empty list.
    /// </summary>
    public sealed class AssistantExampleGroup
    {
        public string Title { get; }
        public IReadOnlyList<AssistantExample> Examples { get; }
        public AssistantExampleGroup(string title, params AssistantExample[] examples)
        {
            Title = title;
            Examples = examples;
        }
    }

    public sealed class AssistantExample
    {
        public string Title { get; }
        public string Message { get; }
        // A null message means the title is the prompt itself, which is
        // how nearly all of the examples read.
        public AssistantExample(string title, string message = null)
        {
            Title = title;
            Message = message ?? title;
        }
    }

    /// <summary>
    /// Setters are private, so a profile is only filled by the static factories below and does not
    /// change afterwards.
    /// </summary>
    public sealed class AssistantProfile
    {
        /// <summary>
        /// The AIService value that ForConfiguration gives. Full and ForWelcome leave AIService
        /// null.
        /// </summary>
        public const int AlertsTopListService = 1;

        /// <summary>
        /// The main assistant has no fixed service and shows the side panel. Its one group has five
        /// examples, one of which carries a full sample config with WN and columns show0 to show12.
        /// </summary>
        public static AssistantProfile Full()
        {
            return new AssistantProfile
            {
                IsConfiguration = false,
                AIService = null,
                ShowSidePanel = true,
                Welcome = FullWelcome,
                Placeholder = "Ask about the market, a window, or describe what you want to scan for",
                SendsCurrentSetup = false,
                Groups = new[]
                {
                    new AssistantExampleGroup(
                        "Help examples",
                        new AssistantExample(
                            "Ask a platform question",
                            "What is the difference between a window and a channel in CyleNia?"),
                        new AssistantExample(
                            "Explain a configuration",
                            "What does this config do? " +
                                "form=1&Sh_NHP=on&MinFCP=2&MinRV=2&MinTV=300000&MinVol1=1000&MinVol5=300" +
                                "&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&WN=Breaking+out+on+Volume" +
                                "&show0=D_Type&show1=D_Time&show2=D_Symbol&show3=D_Desc&show4=Price&show5=RV" +
                                "&show6=TV&show7=FCP&show8=Vol1&show9=Vol5&show10=PV&show11=Count&show12=" +
                                "&col_ver=1"),
                        new AssistantExample(
                            "Generate an alert window",
                            "Scan for stocks crossing above their 50 day SMA with relative volume above 2x on NASDAQ and NYSE"),
                        new AssistantExample(
                            "Generate a top list window",
                            "Show me the 20 biggest percentage gainers today, priced between $5 and $100, with at least 3x relative volume and average daily volume over a million, excluding ETFs - and include extended hours."),
                        new AssistantExample(
                            "How's the market doing right now?",
                            "How is the market doing right now"))
                }
            };
        }

        // The welcome window: the same assistant without the side panel or examples.
        public static AssistantProfile ForWelcome()
        {
            return new AssistantProfile
            {
                IsConfiguration = false,
                AIService = null,
                ShowSidePanel = false,
                Welcome = WelcomeScreenWelcome,
                Placeholder = "Ask a question, or describe what you want to scan for",
                SendsCurrentSetup = false,
                Groups = new AssistantExampleGroup[0]
            };
        }

        /// <summary>
        /// Any kind other than TopListWindow becomes an alert-window profile. For example,
        /// MoneyMachine gives Kind AlertWindow, the alert placeholder and AlertExamples. Only these
        /// profiles set SendsCurrentSetup.
        /// </summary>
        public static AssistantProfile ForConfiguration(ConfigurationType kind)
        {
            var topList = kind == ConfigurationType.TopListWindow;
            return new AssistantProfile
            {
                IsConfiguration = true,
                Kind = topList ? ConfigurationType.TopListWindow : ConfigurationType.AlertWindow,
                AIService = AlertsTopListService,
                ShowSidePanel = false,
                Welcome = ConfigurationWelcome,
                Placeholder = topList
                    ? "Describe the top list you want"
                    : "Describe the alert window you want",
                SendsCurrentSetup = true,
                Groups = new[] { topList ? TopListExamples() : AlertExamples() }
            };
        }

        /// <summary>
        /// These examples have titles only, so each title is itself the prompt that is sent.
        /// </summary>
        private static AssistantExampleGroup AlertExamples()
        {
            return new AssistantExampleGroup(
                "Alerts",
                new AssistantExample("New highs on relative volume"),
                new AssistantExample("Gap ups with volume before the open"),
                new AssistantExample("Stocks crossing above their 50 day average on NASDAQ and NYSE"));
        }

        private static AssistantExampleGroup TopListExamples()
        {
            return new AssistantExampleGroup(
                "Top lists",
                new AssistantExample("Top percentage gainers over $5 with real volume"),
                new AssistantExample("Most active by dollar volume today"),
                new AssistantExample("Widest daily range with relative volume above 3"));
        }

        public bool IsConfiguration { get; private set; }
        public ConfigurationType? Kind { get; private set; }
        public int? AIService { get; private set; }
        public bool ShowSidePanel { get; private set; }
        public string Welcome { get; private set; }
        public string Placeholder { get; private set; }
        public bool SendsCurrentSetup { get; private set; }
        public IReadOnlyList<AssistantExampleGroup> Groups { get; private set; }

        /// <summary>
        /// Profiles that are not for configuration read "AI Assistant". Configuration profiles
        /// repeat the placeholder text, since both test Kind against TopListWindow in the same way.
        /// </summary>
        public string Heading
        {
            get
            {
                if (!IsConfiguration) return "AI Assistant";
                return Kind == ConfigurationType.TopListWindow
                    ? "Describe the top list you want"
                    : "Describe the alert window you want";
            }
        }

        /// <summary>
        /// FullWelcome goes with Full, ConfigurationWelcome with ForConfiguration, and
        /// WelcomeScreenWelcome with ForWelcome.
        /// </summary>
        public const string FullWelcome =
            "I am ready to help you Dominate the Stock Market Today.";

        public const string ConfigurationWelcome =
            "I'm ready to help you configure your Alerts and Top Lists. " +
            "Here are some examples to help you get started.";

        public const string WelcomeScreenWelcome =
            "Ask me anything about CyleNia, or tell me what you want to scan for and I will build the window.";
    }
}
