namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// How number columns are colored.
    /// </summary>
    public enum ColumnColorMode
    {
        RedGreen,
        Blue,
        Heat,
        None,
        Custom
    }
}
