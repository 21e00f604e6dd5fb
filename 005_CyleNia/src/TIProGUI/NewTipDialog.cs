using System.Web.UI;
using System.Windows;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.ListManager;
using CyleNia.ZenbeLio.SharedListener;
using CyleNia.TIProGUI.SymbolListEditorV2;

namespace CyleNia.TIProGUI
{
}
