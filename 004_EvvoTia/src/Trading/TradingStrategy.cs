namespace EvvoTia
{
    public class TradingStrategy
    {
    }
}
