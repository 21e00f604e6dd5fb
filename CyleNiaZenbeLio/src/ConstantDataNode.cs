/*
 * Wraps a fixed value in a data node; factories for equal values compare equal, so they share one
 * node.
 */
namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// A node whose value never changes.
    /// </summary>
    public class ConstantDataNode : DataNode
    {
        private ConstantDataNode(object value)
        {
            // This is set before any link exists, so no watcher is notified.
            Value = value;
        }

        public static Factory GetFactory(object value)
        {
            return new FactoryWithHash(delegate(object args) { return new ConstantDataNode(args); }, typeof(ConstantDataNode), value);
        }
    }
}
