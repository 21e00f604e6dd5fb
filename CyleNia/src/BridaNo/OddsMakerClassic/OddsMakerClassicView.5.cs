using System;
using CyleNia.TIProGUI.OddsMakerV2;
using System.Windows.Controls;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    public partial class OddsMakerClassicView : UserControl, IDisposable
    {
    }
}
