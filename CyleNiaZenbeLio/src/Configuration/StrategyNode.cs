using System.Collections.Generic;

namespace CyleNia.ZenbeLio.Configuration
{
    /// <summary>
    /// This is an interface to represent both folders and strategies.
    /// </summary>
    public interface StrategyNode
    {
        /// <summary>
        /// A folder carries Children; a strategy carries one of the strategy properties.
        /// </summary>
        bool IsFolder();
        string Name { get; }
        string Description { get; }
        string Icon { get; }
        PrepairedStrategy PrepairedStrategy { get; }
        AlertStrategy AlertStrategy { get; }
        TopListStrategy TopListStrategy { get; }
        System.Collections.Generic.IEnumerable<StrategyNode> Children { get; }
        /// <summary>
        /// True when the strategy has to be edited before it can be used.
        /// </summary>
        bool UserMustModify { get; }
    }
}
