namespace NormeNia
{
    /// <summary>
    /// What an auto pin marks. The names are saved in the pin records ("Category:subtype") and
    /// name the settings pages, so a member must never be renamed.
    /// </summary>
    public enum PinCategory
    {
        Ore,
        Pickable,
        Dungeon,
        Camp,
        BossAltar,
        Miniboss,
        Landmark,
        Spawner,
        Trader,
        Chest,
        Beehive,
        Runestone,
        LoreStone,
        Leviathan,
        Wisp,
        Prop,
        Home,
        Portal
    }
}
