namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>One alert as the sentence reader sees it: code, name, and the catalogue's tags for it.</summary>
    public sealed class CatalogAlert
    {
        /// <param name="filterDescription">The description of the alert's quality filter, or null when it has none.</param>
        public CatalogAlert(string code, string name, string filterDescription)
        {
            Code = code ?? "";
            Name = name ?? "";
            FilterDescription = filterDescription;
            Tags = AlertCatalog.Tag(Code, Name);
        }

        public string Code { get; private set; }
        public string Name { get; private set; }
        public string FilterDescription { get; private set; }
        public AlertTags Tags { get; private set; }
    }
}
