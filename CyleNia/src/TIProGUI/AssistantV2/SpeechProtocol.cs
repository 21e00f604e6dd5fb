using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>One message from the speech service, parsed.</summary>
    public sealed class SpeechMessage
    {
        public SpeechMessageKind Kind;
        public string Transcript = "";
        public string Error = "";
    }

    /// <summary>
    /// The speech service's protocol and the helpers for it, kept apart from the connection that uses them.
    /// </summary>
    public static class SpeechProtocol
    {
        /// <summary>The path of the speech websocket on the assistant's server.</summary>
        public const string Path = "/data/v1/speech/ws";

        /// <summary>What is sent to end an utterance, in the form the protocol defines for it.</summary>
        public const string StopMessage = "{\"type\":\"stop\"}";

        /// <summary>The audio format the service is sent - one channel, sixteen-bit, at 16kHz.</summary>
        public const int SampleRate = 16000;
        public const int BitsPerSample = 16;
        public const int Channels = 1;

        /// <summary>Added to the address when raw linear16 samples are streamed rather than a wav.</summary>
        public const string Linear16Query = "?encoding=linear16";

        /// <summary>
        /// The encoding a setting names: linear16 when it says so, ignoring case and surrounding spaces, and wav for anything
        /// else.
        /// </summary>
        public static SpeechEncoding ParseEncoding(string setting)
            => string.Equals((setting ?? "").Trim(), "linear16", StringComparison.OrdinalIgnoreCase)
                ? SpeechEncoding.Linear16 : SpeechEncoding.Wav;

        /// <summary>
        /// The websocket address for the speech service on the given host, with the encoding added when it is linear16. Null
        /// when there is no host.
        /// </summary>
        public static string WebSocketUrl(string host, SpeechEncoding encoding)
        {
            string normalized = AssistantEndpoint.NormalizeHost(host);
            return normalized == null ? null
                : (normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                    ? "wss://" + normalized.Substring("https://".Length)
                    : "ws://" + normalized.Substring("http://".Length)) + Path
                    + (encoding == SpeechEncoding.Linear16 ? Linear16Query : "");
        }

        /// <summary>
        /// The wav header for a stream whose length is not known before it is written. The sizes that cannot be known yet
        /// carry their largest value.
        /// </summary>
        public static byte[] WavHeader()
        {
            // 0xFFFFFFFF stands in for both the RIFF size and the data size, since the stream is
            // sent before its length is known.
            const uint sizeUnknown = uint.MaxValue;
            // 1 channel of 16 bits gives 2 bytes per frame, so the byte rate is 16000 * 2 = 32000.
            int blockAlign = Channels * BitsPerSample / 8;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(sizeUnknown);
                writer.Write(Encoding.ASCII.GetBytes("WAVE"));
                // 16 bytes of chunk: format, channels, sample rate, byte rate, block align, bits per sample.
                writer.Write(Encoding.ASCII.GetBytes("fmt "));
                // 16 is the fmt chunk length for plain PCM, and the 1 after it is the PCM format
                // code.
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)Channels);
                writer.Write(SampleRate);
                writer.Write(SampleRate * blockAlign);
                writer.Write((short)blockAlign);
                writer.Write((short)BitsPerSample);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(sizeUnknown);
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// One message from the service. Anything that is not a JSON object, or not a type the protocol names, comes back with
        /// the default kind and empty text.
        /// </summary>
        public static SpeechMessage Read(string json)
        {
            SpeechMessage message = new SpeechMessage();
            JObject body;
            // DateParseHandling.None keeps date-like transcript text as a string rather than
            // turning it into a date.
            try { using (JsonTextReader reader = new JsonTextReader(new StringReader(json ?? ""))
                      { DateParseHandling = DateParseHandling.None })
                      body = JToken.Load(reader) as JObject; } catch (JsonException) { return message; }
            if (body == null)
                return message;
            // The type is matched after trimming and lowering, so "FinalTranscript" and " ready "
            // are both accepted.
            switch ((Text(body, "messageType") ?? "").Trim().ToLowerInvariant())
            {
                case "ready": message.Kind = SpeechMessageKind.Ready; break;
                case "partialtranscript":
                    message.Kind = SpeechMessageKind.Partial; message.Transcript = Text(body, "transcript") ?? ""; break;
                case "finaltranscript":
                    message.Kind = SpeechMessageKind.Final; message.Transcript = Text(body, "transcript") ?? ""; break;
                case "error": message.Kind = SpeechMessageKind.Error; message.Error = Text(body, "error") ?? ""; break;
            }
            return message;
        }

        /// <summary>
        /// A field as text, whether it was sent as text or as another value, found without regard to case. Null when it is
        /// missing or null.
        /// </summary>
        private static string Text(JObject body, string name)
        {
            JToken token;
            // A number or bool value comes back as its JSON text, for example 42 as "42".
            return body.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out token) && token.Type != JTokenType.Null
                ? (token.Type == JTokenType.String ? (string)token : token.ToString()) : null;
        }

        /// <summary>
        /// What the message box should say once a phrase of speech has been recognised into it - what was already there with
        /// the words on the end, rather than in their place.
        /// </summary>
        public static string Compose(string before, string transcript)
        {
            string start = (before ?? "").TrimEnd();
            string spoken = (transcript ?? "").Trim();
            // ("hello  ", " world ") gives "hello world", and either side being empty gives the
            // other alone.
            return start.Length == 0 ? spoken : spoken.Length == 0 ? start : start + " " + spoken;
        }

        /// <summary>
        /// How loud these sixteen-bit samples are, from 0 to 1, as their root mean square.
        /// </summary>
        public static double Level(byte[] chunk, int count)
        {
            if (chunk == null)
                return 0;
            // An odd trailing byte is dropped. count larger than the buffer is capped at its
            // length.
            int samples = Math.Min(count, chunk.Length) / 2;
            if (samples <= 0)
                return 0;
            double sum = 0;
            for (int i = 0; i < samples; i++)
            {
                // Little-endian signed 16-bit, scaled so -32768 maps to -1.0. A full-scale square
                // wave gives an RMS of about 1, and the Min caps it there.
                double value = (short)(chunk[2 * i] | chunk[2 * i + 1] << 8) / 32768.0;
                sum += value * value;
            }
            return Math.Min(1, Math.Sqrt(sum / samples));
        }
    }
}
