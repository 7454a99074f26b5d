using System;

namespace NormeNia
{
    // The name filter typed in the icon picker panel: pins whose names do not hold it are faded,
    // and pins whose names do stay out of clusters, so a search finds them one by one.
    internal static class PinFilter
    {
        public static string Text = string.Empty;

        public static bool Active
        {
            get { return Text.Length > 0; }
        }

        /// <summary>Whether the name, as the player reads it, holds the filter text, in any case.</summary>
        public static bool Matches(string name)
        {
            return name != null && Labels.Localize(name).IndexOf(Text, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
