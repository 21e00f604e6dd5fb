using System;
using System.Threading;
using NAudio.Wave;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>
    /// The microphone, recorded through NAudio as one channel of sixteen-bit samples at 16kHz.
    /// </summary>
    public sealed class NAudioMicrophone : IAudioSource
    {
        /// <summary>How long the library buffers for before saying what it has each time.</summary>
        public const int BufferMilliseconds = 100;

        private WaveInEvent _wave;
        private ManualResetEventSlim _stopped;

        public event Action<byte[]> Data;

        /// <summary>False when there is no recording device, or the devices cannot be counted.</summary>
        public static bool IsAvailable()
        {
            try { return WaveInEvent.DeviceCount > 0; } catch (Exception) { return false; }
        }

        /// <summary>Begins recording, for <see cref="Stop"/> to bring to an end completely.</summary>
        public void Start()
        {
            // A second Start while recording does nothing and does not add a second set of
            // handlers.
            if (_wave != null)
                return;
            if (!IsAvailable())
                throw new InvalidOperationException("No microphone was found.");
            _stopped = new ManualResetEventSlim(false);
            // The format must match SpeechProtocol's sample rate, bits and channels, since the
            // bytes are streamed as they are.
            _wave = new WaveInEvent { WaveFormat = new WaveFormat(16000, 16, 1), BufferMilliseconds = BufferMilliseconds };
            // The argument's array is reused for the next buffer the moment this returns, so what is handed on is a copy.
            _wave.DataAvailable += (s, e) =>
            {
                if (e.BytesRecorded <= 0)
                    return;
                byte[] copy = new byte[e.BytesRecorded];
                Buffer.BlockCopy(e.Buffer, 0, copy, 0, e.BytesRecorded);
                var data = Data;
                data?.Invoke(copy);
            };
            // The handler captures this event rather than the field, so a later Start that
            // replaces _stopped cannot be the one set.
            ManualResetEventSlim stopped = _stopped;
            _wave.RecordingStopped += (s, e) => stopped.Set();
            // When the start fails, the device is released and _wave cleared so a later Start can
            // try again.
            try { _wave.StartRecording(); }
            catch (Exception) { _wave.Dispose(); _wave = null; throw; }
        }

        /// <summary>
        /// Stops and waits up to a second and a half for recording to actually end, so the last buffer is not lost.
        /// </summary>
        public void Stop()
        {
            WaveInEvent wave = _wave;
            if (wave == null)
                return;
            // Cleared before stopping, so a Stop or Start reached from a handler during shutdown
            // sees the microphone as already gone.
            _wave = null;
            // Up to 1500 ms is waited for RecordingStopped, after which the last DataAvailable has
            // been raised. A device that never signals only costs that wait.
            try { wave.StopRecording(); _stopped.Wait(1500); }
            catch (Exception) { /* Nothing more to be had from a microphone that already claimed to stop itself. */ }
            finally { wave.Dispose(); }
        }

        public void Dispose() => Stop();
    }
}
