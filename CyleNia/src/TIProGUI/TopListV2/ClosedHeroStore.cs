/*
 * Declares top list types: a time frame enum, a store that loads and saves the newest close time,
 * a shading delegate, score bar part flags, and two small enums.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;

namespace CyleNia.TIProGUI.TopListV2
{
    public enum TimeFrameKind { LiveMarketHours, LiveAlways, Historical }

    public interface IClosedHeroStore
    {
        // The date of the newest close, if any has been recorded.
        DateTime? Load();

        void Save(DateTime closeUtc);
    }

    /// <summary>
    /// Any implementation must assign both out colors before it returns, even when it returns
    /// false.
    /// </summary>
    public delegate bool ScatterShade(ColumnInfo column, double value, out Color back, out Color fore);

    [Flags]
    public enum ScoreBarParts
    {
        None = 0,
        Name = 1,
        Threshold = 2,
        Summary = 4,
        /// <summary>
        /// All is 1 | 2 | 4, which is 7, so every part is set.
        /// </summary>
        All = Name | Threshold | Summary,
    }

    public enum ScoreCylinderEdge { Bottom, Top }

    public enum TreemapSmallest { Off, Small, Medium, Large }
}
