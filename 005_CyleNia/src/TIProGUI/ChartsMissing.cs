namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The ids of the user's own server lists the charts write to. The heart on a chart keeps the
    /// symbol in "My Liked", the list the classic chart also keeps with id -1.
    /// </summary>
    public static class userDefinedList
    {
        public const int Liked = -1;
    }
}
