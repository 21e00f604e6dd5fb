namespace CyleNia.TIProGUI
{
    /// <summary>
    /// A ready-made stock race offered by the server (GlobalDataSettings.RaceSetups): its name,
    /// its picture, the top list config it races and the cloud link that opens it. The picture
    /// may arrive after the setup; until then Image is null.
    /// </summary>
    public class RaceSetup
    {
        public string Name { get; set; }
        public System.Drawing.Image Image { get; set; }
        public string Config { get; set; }
        public string CloudLink { get; set; }
    }
}
