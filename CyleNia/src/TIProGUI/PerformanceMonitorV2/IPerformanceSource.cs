/*
 * Declares a contract that reports grid and row counts, plus enums for line sets, market data
 * state and performance level.
 */
namespace CyleNia.TIProGUI.PerformanceMonitorV2
{
    public interface IPerformanceCounted
    {
        int PerformanceGrids { get; }
        int PerformanceRows { get; }
    }

    public enum LineSet
    {
        Count,
        Grids,
        Rows
    }

    public enum MarketDataState { NotInUse, Disconnected, Quiet, Live }

    public enum PerformanceLevel
    {
        Good,
        Warning,
        Critical
    }
}
