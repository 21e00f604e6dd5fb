namespace CyleNia.TIProGUI.FirstRunV2
{
    /// <summary>Which subscription the first-run plan is written for.</summary>
    public enum FirstRunPlanKind
    {
        Free,
        Standard,
        Premium
    }

    /// <summary>How the user says they trade, asked on the welcome card.</summary>
    public enum TradingStyle
    {
        DayTrading,
        SwingTrading,
        Exploring
    }

    /// <summary>One item of the Get Started checklist; saved by name.</summary>
    public enum GetStartedStep
    {
        TakeTour,
        ChartAStock,
        Channels,
        IdeaSurfing,
        WatchHolly,
        AskAssistant,
        FirstSimTrade
    }

    /// <summary>What the user picks on the card that follows the starter workspace.</summary>
    public enum NextStep
    {
        LookAround,
        AnotherWindow,
        FirstSimTrade
    }

    /// <summary>The picture a tour page shows.</summary>
    public enum TourVisual
    {
        Sign,
        Radar,
        Screener,
        Odds,
        Holly
    }

    /// <summary>What a coach stop points at.</summary>
    public enum CoachTarget
    {
        None,
        StartCards,
        PickedCard,
        TopListList,
        TopListRows,
        TopListHelpButton,
        SortedColumnTitle,
        AlertMenuItem,
        AlertRows,
        ConfigDialog,
        ApplyButton,
        ChannelMenuItem,
        ChannelBar,
        AssistantButton,
        AssistantInput,
        AskBox
    }

    /// <summary>What moves a coach stop on.</summary>
    public enum CoachGate
    {
        /// <summary>Nothing; the stop only shows.</summary>
        None,
        /// <summary>The user presses the thing pointed at.</summary>
        Press,
        /// <summary>The user clicks the stop's own button, offered after a wait.</summary>
        Click,
        /// <summary>The tour moves on by itself.</summary>
        Automatic
    }
}
