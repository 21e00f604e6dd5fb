using System;
using System.Threading;
using System.Threading.Tasks;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>One connection to the speech service: audio goes in, transcripts come out.</summary>
    public interface ISpeechSession : IDisposable
    {
        /// <summary>The service is ready for audio.</summary>
        event Action Ready;

        /// <summary>A transcript; the flag tells whether it is final.</summary>
        event Action<string, bool> Transcript;

        event Action<string> Failed;

        event Action Closed;

        Task ConnectAsync(CancellationToken cancel);

        void Send(byte[] audio);

        /// <summary>Ends the audio and waits (up to waitForFinal) for the final transcript.</summary>
        Task<string> FinishAsync(TimeSpan waitForFinal);

        /// <summary>Drops the connection without waiting.</summary>
        void Abort();
    }
}
