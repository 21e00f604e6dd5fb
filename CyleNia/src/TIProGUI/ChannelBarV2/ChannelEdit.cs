/*
 * Fields only, no behaviour; Tagline and Glyph start empty rather than null.
 */
namespace CyleNia.TIProGUI.ChannelBarV2
{
	public sealed class ChannelEdit
	{
		public string OwnId;
		public string Title;
		public string Tagline = "";
		public int Hue = -1;
		public string Glyph = "";
		public string Target;
		public string PicturePath;
	}
}
