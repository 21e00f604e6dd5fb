namespace EvvoTia
{
    /// <summary>
    /// Whether an account may trade fractions of a share, the smallest fraction and the number
    /// of decimals a share count is rounded to.
    /// </summary>
    public class FractionalTrading
    {
        public bool Enabled { get; set; }
        public decimal MinimumShares { get; set; }
        public int Decimals { get; set; }
    }
}
