using System.Web.UI;
using System.Windows;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using static CyleNia.ZenbeLio.ListManager;
using CyleNia.TIProGUI.SymbolListEditorV2;

namespace CyleNia.TIProGUI
{
}
