namespace CyleNia.TIProGUI.SaveToCloudV2
{
    public enum SavePhase
    {
        /// <summary>Nothing sent yet.</summary>
        Ready,

        /// <summary>
        /// Request sent, reply not yet back.
        /// </summary>
        Saving,

        /// <summary>A reply has come back.</summary>
        Done
    }
}
