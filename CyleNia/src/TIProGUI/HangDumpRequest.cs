namespace CyleNia.TIProGUI
{
    /// <summary>
    /// A dump that HangDumpCoordinator.Observe decided is owed: where to write it and what to say
    /// about it. HangDumpCoordinator.Run carries it out.
    /// </summary>
    public class HangDumpRequest
    {
        /// <summary>The dump's final name; the writer writes TempPath, which is moved here once checked.</summary>
        public string Path;
        public string TempPath;
        /// <summary>How long the UI thread had gone without pumping messages.</summary>
        public long SilentForMs;
        /// <summary>The silence that made this dump owed.</summary>
        public long ThresholdMs;
        public bool DuringStartup;
        /// <summary>The attempt number in this process, failed ones included.</summary>
        public int Attempt;
        /// <summary>Which dump this would be (1 for the first written) out of MaxDumps.</summary>
        public int DumpNumber;
        public int MaxDumps;
    }
}
