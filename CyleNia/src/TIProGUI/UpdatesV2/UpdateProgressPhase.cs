using System;

namespace CyleNia.TIProGUI.UpdatesV2
{
    /// <summary>The robust updater reports a download against a total, then installs.</summary>
    public static class UpdateProgressPhase
    {
        /// <summary>The share of the reported progress a delta download takes.</summary>
        public const int DeltaDownloadShare = 70;
        /// <summary>
        /// A full download takes the whole of the progress, leaving no install part before 100.
        /// </summary>
        public const int FullDownloadShare = 100;

        /// <summary>
        /// Whether the reported progress has reached the download share, so the trader is waiting
        /// for the update to be put in place.
        /// </summary>
        public static bool IsInstalling(int reported, int downloadShare)
        {
            // With the full share, installing only shows at 100.
            return reported >= downloadShare;
        }

        /// <summary>The download part of the progress, out of 100: never past 100.</summary>
        public static int DownloadPercent(int reported, int downloadShare)
        {
            // A share of zero or less would divide by zero, so the download counts as done.
            if (downloadShare <= 0)
                return FullDownloadShare;
            // Scaled to 100 and clamped, e.g. 35 of a 70 share gives 50, and anything past 70
            // gives 100.
            return (int)Math.Round(Math.Max(0, Math.Min(downloadShare, reported)) * 100.0 / downloadShare);
        }
    }
}
