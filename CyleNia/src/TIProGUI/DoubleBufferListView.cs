/*
 * A ListView that paints with optimized double buffering and enables notify messages, so that it
 * can drop message number 20 instead of passing it to the base handler.
 */
using System.Windows.Forms;

namespace CyleNia.TIProGUI;

internal class DoubleBufferListView : ListView
{
    public DoubleBufferListView()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, value: true);
        SetStyle(ControlStyles.EnableNotifyMessage, value: true);
    }

    protected override void OnNotifyMessage(Message m)
    {
        if (m.Msg != 20)
        {
            base.OnNotifyMessage(m);
        }
    }
}
