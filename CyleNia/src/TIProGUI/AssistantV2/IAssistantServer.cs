using System;
using System.Threading;
using System.Threading.Tasks;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>The assistant service: streamed answers and feedback on them.</summary>
    public interface IAssistantServer
    {
        /// <summary>Asks; each event of the streamed answer goes to onEvent as it arrives.</summary>
        Task StreamAsync(AssistantRequest request, Action<AssistantEvent> onEvent, CancellationToken cancel);

        /// <summary>A thumbs up or down (vote) on an answer, with an optional comment.</summary>
        Task SendFeedbackAsync(string requestId, string vote, string comment, CancellationToken cancel);
    }
}
