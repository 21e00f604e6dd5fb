using System.Linq;
using System.Windows.Forms;

namespace EvvoTia
{
    /// <summary>
    /// How the broker managers reach the Brokerage Plus window.
    /// </summary>
    public static class RobotUtils
    {
        /// <summary>
        /// The open Robot window, or null when Brokerage Plus is not open. There is one Robot per
        /// program (RobotInit keeps it), so the first one found is the one.
        /// </summary>
        public static Robot FindExistingRobotForm()
        {
            Robot robot = Robot.Instance;
            if (robot != null && !robot.IsDisposed)
                return robot;
            return Application.OpenForms.OfType<Robot>().FirstOrDefault(r => !r.IsDisposed);
        }

        /// <summary>
        /// Records that an order belongs to a position, once. Either may be null, and then nothing
        /// happens.
        /// </summary>
        public static void AttachOrderToPosition(Position position, TradeOrder order)
        {
            if (position == null || order == null)
                return;
            lock (position.Orders)
            {
                if (!position.Orders.Contains(order))
                    position.Orders.Add(order);
            }
            order.Position = position;
        }
    }
}
