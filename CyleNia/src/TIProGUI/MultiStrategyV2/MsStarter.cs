using System.Collections.Generic;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// The strategies a new window opens with.
    ///
    /// The phrase is parsed by <see cref="MsLink"/>, the same parser a pasted
    /// strategy link goes through, so a starter and a pasted candidate compile
    /// to the same thing.
    /// </summary>
    public static class MsStarter
    {
        /// <summary>The candidates a phrase implies, or none for an empty phrase
        /// or the "***" marker. Pure, so the starter set can be tested directly.</summary>
        public static List<MsCandidate> From(string phrase)
        {
            List<MsCandidate> result = new List<MsCandidate>();
            // "***" is compared exactly; surrounding spaces make it an ordinary phrase.
            if (string.IsNullOrWhiteSpace(phrase) || phrase == "***") return result;
            foreach (MsCandidate candidate in MsLink.Parse(phrase).Strategies)
            {
                // Overwrites whatever source the parser set, so starters always show as the
                // starter set.
                candidate.Source = "Starter set";
                result.Add(candidate);
            }
            return result;
        }
    }
}
