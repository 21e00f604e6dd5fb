using System.Windows;
using CyleNia.TIProGUI.OddsMakerClassic;

namespace CyleNia.TIProGUI.OddsMakerV2
{
	/// <summary>
	/// The Quant lens's verdict and look-back windows tabs: the same cards the classic re-skin draws,
	/// drawn by its OmVerdictTabs from this view's run and helpers.
	/// </summary>
	public partial class OddsMakerV2View
	{
		private OmVerdictTabs VerdictTabs() => new OmVerdictTabs(_quant, _run, _s, () => _acknowledged, value => _acknowledged = value,
			action => ActionRequested?.Invoke(action), S, Muted, Label, child => Card(child), SelectDay, BuildSliceChecks);

		private UIElement BuildVerdictTab() => VerdictTabs().BuildVerdictTab();

		private UIElement BuildWindowsTab() => VerdictTabs().BuildWindowsTab();
	}
}
