namespace NormeNia
{
    // Which pins the large map shows (HidePinsKey steps All, Yours, Auto, None) and whether their
    // names are drawn (HideLabelsKey); Crowding and LabelCrowding apply both each frame.
    internal static class PinHiding
    {
        /// <summary>Yours is the hand-placed pins only, Auto the mod's own pins only.</summary>
        public enum Shown
        {
            All,
            Yours,
            Auto,
            None,
        }

        public static Shown Cycle;
        public static bool LabelsHidden;
    }
}
