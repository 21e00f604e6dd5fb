namespace CyleNia.TIProGUI
{
    public partial class AlertForm
    {
        /// <summary>
        /// The networks a row can be posted to through SendToForm (the "Send to" menu).
        /// </summary>
        public enum SocialNetwork { TWEET, FBOOK, LINKEDIN, STWITS };
    }
}
