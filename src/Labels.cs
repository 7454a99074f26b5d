namespace NormeNia
{
    /// <summary>Pin and kind names as the player reads them: the game's tokens in the game's language.</summary>
    internal static class Labels
    {
        public static string Localize(string text) => Localization.instance.Localize(text);
    }
}
