using System.Windows.Forms;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Makes a control that shows data nodes (a SimpleDataNodeControl or a panel of them), as saved
    /// in a layout. Factories of one class are equal unless the class compares more.
    /// </summary>
    public abstract class DataNodeControlFactory
    {
        public abstract Control Create();

        public override bool Equals(object obj)
        {
            return null != obj && obj.GetType() == GetType();
        }

        public override int GetHashCode()
        {
            return GetType().GetHashCode();
        }

        protected static int MakeHashCode(params object[] items)
        {
            return DataNode.Factory.MakeHashCode(items);
        }
    }
}
