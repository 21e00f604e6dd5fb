namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>A horizontal price line on the Holly chart (entry, stop...). Color is a brush resource key.</summary>
    public sealed class HollyLevel
    {
        public string Label;
        public double Price;
        public string Color;
        public bool Dashed;
    }
}
