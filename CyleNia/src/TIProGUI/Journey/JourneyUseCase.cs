using System;
using System.Linq;

using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI.Journey
{
    /// <summary>
    /// The name of a use case the app sends to report that someone did something.
    ///
    /// The name is "Journey.", the kind, the name and what happened, joined by dots,
    /// and must keep <see cref="MaxLength"/> characters or fewer.
    /// </summary>
    public static class JourneyUseCase
    {
        public const int MaxLength = 50;

        /// <summary>
        /// The name of a use case.
        /// </summary>
        /// <param name="name">ASCII letters and digits only. Anything else is refused.</param>
        public static string Name(JourneyKind kind, string name, JourneyEvent happened)
        {
            // Null or empty is refused here too, so a blank name never makes a use case like
            // "Journey.Card..Shown".
            if (string.IsNullOrEmpty(name) || !name.All(c => c < 128 && char.IsLetterOrDigit(c)))
                throw new ArgumentException("A journey name is ASCII letters and digits only: " + name, nameof(name));

            // Kind and happened come in through their enum names, so renaming an enum member
            // changes what gets reported.
            var use = "Journey." + kind + "." + name + "." + happened;
            // The length is checked only after joining, so a long kind or event name can push a
            // short name over the limit.
            if (use.Length > MaxLength)
                throw new ArgumentException("A journey use case is at most " + MaxLength + " characters: " + use, nameof(name));
            return use;
        }

        /// <summary>
        /// Send the use case. A failure is logged and goes no further.
        /// Nothing is sent when <paramref name="sendManager"/> is null.
        /// </summary>
        public static void Record(JourneyKind kind, string name, JourneyEvent happened, ISendManager sendManager)
        {
            // Name throws on a bad name or a long result; the catch keeps that from reaching the
            // caller.
            try
            {
                if (sendManager != null)
                    GuiEnvironment.RecordUseCase(Name(kind, name, happened), sendManager);
            }
            catch (Exception error)
            {
                SupportUploadLogger.LogError("JourneyUseCase.Record", error);
            }
        }
    }
}
