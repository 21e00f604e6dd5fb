/*
 * Pairs a strategy configuration string with the symbol it applies to, as a value type.
 */
namespace CyleNia.TIProGUI
{
    public struct StrategyStruct
    {
        public string StrategyConfig;
        public string StrategySymbol;

        public StrategyStruct(string config, string symbol)
        {
            this.StrategyConfig = config;
            this.StrategySymbol = symbol;
        }
    }
}
