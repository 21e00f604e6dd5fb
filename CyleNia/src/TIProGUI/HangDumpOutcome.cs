using System.Collections.Generic;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// What came of one HangDumpRequest: the file written and its size, or why there is none.
    /// </summary>
    public class HangDumpOutcome
    {
        public HangDumpRequest Request;
        public string Path;
        public bool Written;
        public long Bytes;
        /// <summary>Why no dump was written; null when it was.</summary>
        public string Error;
        /// <summary>What the writer reported beside the file.</summary>
        public string Detail;
        /// <summary>A note about the dump folder (for example that another folder was used).</summary>
        public string FolderNote;
        /// <summary>Older dumps deleted to keep the folder within its limit.</summary>
        public readonly List<string> Pruned = new List<string>();
        public long ElapsedMs;
    }
}
