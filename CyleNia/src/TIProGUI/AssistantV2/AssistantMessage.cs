using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>
    /// One utterance in the conversation, whether the student typed it or the
    /// assistant produced it.
    /// </summary>
    public sealed class AssistantMessage
    {
        /// <summary>
        /// Fresh for every message, so two messages never share an id even when their text is the
        /// same.
        /// </summary>
        public string Id = Guid.NewGuid().ToString();

        /// <summary>
        /// Only User and Assistant are set in this file; a user message carries its words in Text
        /// and leaves the answer fields empty.
        /// </summary>
        public AssistantRole Role;

        public AssistantMessageStatus Status;

        /// <summary>
        /// The assistant's answer so far — what the student reads while it
        /// streams, and the whole text once it is <see cref="AssistantMessageStatus.Done"/>.
        /// </summary>
        public string Text = "";

        /// <summary>
        /// The service that answered, as its stream named it; empty until that event arrives.
        /// </summary>
        public string Service = "";

        /// <summary>
        /// Feedback is keyed by this id, so an answer without one cannot be rated.
        /// </summary>
        public string RequestId = "";

        /// <summary>
        /// Sources the assistant cited, in the order the event carried them. Empty
        /// when it cited none.
        /// </summary>
        public List<AssistantLinkRef> Links = new List<AssistantLinkRef>();

        /// <summary>
        /// The setup chosen from the answer for this window's profile, when it carried one.
        /// </summary>
        public AssistantSetup Setup;

        /// <summary>
        /// All of the setups the answer carried.
        /// </summary>
        public IReadOnlyList<AssistantSetup> Setups = new AssistantSetup[0];

        /// <summary>
        /// What went wrong this time, in words the student can act on.
        /// </summary>
        public string ErrorText = "";

        /// <summary>
        /// The student's rating of this answer; null until they rate it.
        /// </summary>
        public string FeedbackVote;

        /// <summary>
        /// The question this answer replies to; empty for every other message.
        /// </summary>
        public string Question = "";

        /// <summary>
        /// The market snapshot the server sent with this answer, when it sent one.
        /// Empty for everything else.
        /// </summary>
        public string MarketSnapshotJson = "";

        /// <summary>
        /// When <see cref="MarketSnapshotJson"/> was taken; empty when it was not.
        /// </summary>
        public string SnapshotAsOfUtc = "";

        /// <summary>
        /// The intent this turn was routed with.
        /// </summary>
        public AssistantIntent Intent;

        /// <summary>
        /// True when the window asked on its own — its Welcome Message at the top
        /// of the pane, before the student has typed — rather than in answer to the
        /// student.
        /// </summary>
        public bool IsAutoLoad;

        /// <summary>
        /// True when this turn is a chart read. What was asked is shown here
        /// (<see cref="Question"/>) while <see cref="SentText"/> keeps what was sent.
        /// </summary>
        public bool IsChartRead;

        /// <summary>
        /// True when the student may rate this turn: neither the window's own
        /// welcome nor a chart read.
        /// </summary>
        public bool CanBeRated => !IsAutoLoad && !IsChartRead;

        /// <summary>
        /// The snapshot <see cref="MarketSnapshotJson"/> holds, parsed.
        /// </summary>
        public MarketSnapshot Snapshot => MarketSnapshot.Parse(MarketSnapshotJson);

        /// <summary>
        /// Only a streaming answer takes events; any other status ignores them.
        /// </summary>
        public bool IsStreaming => Status == AssistantMessageStatus.Streaming;

        /// <summary>
        /// What went to the server, which can differ from what was shown: for a student's question
        /// it adds the window's setup, and the history is kept from this.
        /// </summary>
        public string SentText = "";
        
    }
}
