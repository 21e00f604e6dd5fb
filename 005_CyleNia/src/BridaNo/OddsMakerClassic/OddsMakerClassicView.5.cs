using System;
using System.Windows.Controls;

namespace CyleNia.BridaNo.OddsMakerClassic
{
    public partial class OddsMakerClassicView : UserControl, IDisposable
    {
    }
}
