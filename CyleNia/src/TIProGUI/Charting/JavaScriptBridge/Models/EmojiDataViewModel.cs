/*
 * Pairs an emoji string with its label. Both start empty, not null.
 */
using System.Windows.Forms;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Models
{
	public class EmojiDataViewModel
	{
		public string Emoji { get; set; } = string.Empty;
		public string Label { get; set; } = string.Empty;
	}
}
