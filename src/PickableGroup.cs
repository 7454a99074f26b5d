namespace NormeNia
{
    /// <summary>The groups pickables are switched on and off by, each with its own icon.</summary>
    public enum PickableGroup
    {
        HighValue,
        Berries,
        Crops,
        Junk,
        Other
    }
}
