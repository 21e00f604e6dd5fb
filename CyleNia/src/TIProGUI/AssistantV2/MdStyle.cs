/*
 * Inline emphasis kinds a markdown span carries, combined bold-italic included.
 */
namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>Inline markdown styling.</summary>
    public enum MdStyle
    {
        Bold,
        Italic,
        BoldItalic,
        Strike,
    }
}
