
namespace CyleNia.TIProGUI.OddsMakerClassic
{
    /// <summary>
    /// How an added column splits the trades of a test into those kept and those left out.
    /// </summary>
    public sealed class OmReplication
    {
        /// <summary>False when the column was not found.</summary>
        public bool ColumnFound;

        public int Trades;
        public int TradesIn;
        public int TradesOut;
        public int Days;

        public double AvgIn;
        public double AvgOut;

        public double T;

        /// <summary>
        /// NaN until a profit factor can be computed for that side.
        /// </summary>
        public double PfIn = double.NaN;
        public double PfOut = double.NaN;

        public bool SameDirection;

        public bool Conflicting;

        /// <summary>The plain sentence for the drawer; empty until there is something to say.</summary>
        public string Message = "";

        public bool Holds;
    }
}
