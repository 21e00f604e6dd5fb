namespace CyleNia.TIProSpeechManager
{
    /// <summary>
    /// The voice a line of text is spoken in. NotSet leaves it to the renderer, which then
    /// uses a female voice.
    /// </summary>
    public enum VoiceGender
    {
        NotSet,
        Male,
        Female
    }

    /// <summary>
    /// Turns text into speech audio.
    /// </summary>
    public interface IVoiceRenderer
    {
        /// <summary>
        /// The spoken text as a complete WAV file, or null when it could not be rendered.
        /// </summary>
        byte[] Render(string text, VoiceGender gender);

        /// <summary>
        /// True once the renderer knows it will never work on this machine, so callers stop
        /// trying.
        /// </summary>
        bool CannotEver { get; }
    }
}
