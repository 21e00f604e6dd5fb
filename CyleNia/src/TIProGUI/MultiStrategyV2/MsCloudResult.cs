using System.Collections.Generic;
using HtmlAgilityPack;
using Newtonsoft.Json;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>What one read of the Cloud window came back with.</summary>
    public sealed class MsCloudResult
    {
        public List<MsCandidate> Strategies { get; } = new List<MsCandidate>();

        /// <summary>How many windows were read.</summary>
        public int WindowCount { get; set; }

        /// <summary>Set when there was nothing to read at all.</summary>
        public string Failed { get; set; }

        public static MsCloudResult Failure(string reason)
        {
            // A failure carries no strategies and a window count of zero.
            return new MsCloudResult { Failed = reason };
        }
    }
}
