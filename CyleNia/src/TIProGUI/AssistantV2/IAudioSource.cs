using System;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>A microphone: raises Data with each buffer of recorded audio between Start and Stop.</summary>
    public interface IAudioSource : IDisposable
    {
        event Action<byte[]> Data;

        void Start();

        void Stop();
    }
}
