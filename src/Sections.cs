namespace NormeNia
{
    /// <summary>
    /// The settings pages. Each carries a number so the settings window keeps them in order: below 10
    /// the pages of single settings, from 10 on the category pages and the kind lists.
    /// </summary>
    internal static class Sections
    {
        /// <summary>A page of single settings, whose keys are unique across all of them.</summary>
        public static bool IsGeneral(string section) => string.CompareOrdinal(section, "10") < 0;

        /// <summary>The page's name without its number: "11 Ore Types" gives "Ore Types".</summary>
        public static string LogicalOf(string section)
        {
            int space = section.IndexOf(' ');
            return space > 0 && char.IsDigit(section[0]) ? section.Substring(space + 1) : section;
        }
    }
}
