namespace CyleNia.TIProGUI.FirstRunV2 {
    /// <summary>
    /// A stock or alert shown as a blip on a radar picture: its symbol, its alert, and where it
    /// lies on the radar.
    /// </summary>
    public sealed class RadarBlip {
        /// <summary>The ticker.</summary>
        public string Symbol;
        /// <summary>The alert that fired.</summary>
        public string Alert;
        /// <summary>Bearing of the blip.</summary>
        public double Angle;
        /// <summary>Distance from the center.</summary>
        public double Distance;
        /// <summary>Whether the move is upward.</summary>
        public bool Up;
    }
}
