using System.Collections.Generic;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>A titled row of tiles on a config page; a closed shelf shows its title and count only.</summary>
    public sealed class ChannelShelf
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string CountText { get; set; }
        public bool IsOpen { get; set; } = true;
        public List<ChannelTile> Tiles { get; } = new List<ChannelTile>();
    }
}
