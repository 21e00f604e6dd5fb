namespace CyleNia.TIProGUI.ToolbarV2
{
    public interface IToolbarChoice
    {
        // Whether the setting currently holds a choice.
        bool Load();

        /// <summary>
        /// Stores whether the choice is on.
        /// </summary>
        void Save(bool on);
    }

    public interface IThreeDWindow
    {
        /// <summary>
        /// None means the window has no 3D setting to toggle.
        /// </summary>
        ThreeDState ThreeDNow { get; }

        void SetThreeD(bool on);
    }

    public enum ThreeDState { None, Flat, Solid }
}
