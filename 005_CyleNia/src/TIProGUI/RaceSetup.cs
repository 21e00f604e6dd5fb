namespace CyleNia.TIProGUI
{
    /// <summary>
    /// A ready-made stock race offered by the server (GlobalDataSettings.RaceSetups): its name and
    /// its picture. The picture may arrive after the setup; until then Image is null.
    /// </summary>
    public class RaceSetup
    {
        public string Name { get; set; }
        public System.Drawing.Image Image { get; set; }
    }
}
