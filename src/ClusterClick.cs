namespace NormeNia
{
    /// <summary>What a click on a cluster's badge does (the ClusterClickAction setting).</summary>
    public enum ClusterClick
    {
        Zoom,
        Inspector,
        Spiderfy
    }
}
