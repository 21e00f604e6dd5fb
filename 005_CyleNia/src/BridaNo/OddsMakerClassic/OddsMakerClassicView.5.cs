using System;
using System.Windows.Controls;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    public partial class OddsMakerClassicView : UserControl, IDisposable
    {
    }
}
