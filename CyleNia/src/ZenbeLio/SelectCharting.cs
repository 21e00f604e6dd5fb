using System.Windows;
using System.Windows.Controls;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using static CyleNia.ZenbeLio.ListManager;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.SymbolListEditorV2;
using static CyleNia.TIProGUI.SymbolListEditorV2.SymbolListBook;
using CyleNia.TIProGUI.WatchlistV2;

namespace CyleNia.ZenbeLio
{
}
