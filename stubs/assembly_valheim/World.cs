// Stands in for the game's own assembly (assembly_valheim): the game session, the world's network
// identity, its prefabs and its locations.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    /// <summary>Set by the host before the player spawns.</summary>
    public PlayerProfile m_playerProfile;

    private void Awake() => instance = this;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>Makes the local player at the point and gives it the profile's data and pins.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject go = new GameObject("Player");
        go.transform.position = spawnPoint;
        go.AddComponent<PlayerController>();
        Player.m_localPlayer = go.AddComponent<Player>();
        m_playerProfile.LoadPlayerData(Player.m_localPlayer);
        return Player.m_localPlayer;
    }

    /// <summary>Leaving the world: the profile keeps the player's data and this world's pins.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        if (Player.m_localPlayer != null)
        {
            m_playerProfile.SavePlayerData(Player.m_localPlayer);
        }
    }

    /// <summary>A vegvisir: the closest location of that name gets a pin on the map.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DiscoverClosestLocation(string name, Vector3 point, string pinName, int pinType, bool showMap = true)
    {
        ZoneSystem.LocationInstance closest = ZoneSystem.instance.GetLocationList().Where(location => location.m_location.m_prefabName == name)
            .OrderBy(location => Utils.DistanceXZ(location.m_position, point)).FirstOrDefault();
        if (closest != null)
        {
            Minimap.instance.DiscoverLocation(closest.m_position, (Minimap.PinType)pinType, pinName, showMap);
        }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>Set by the host: the world being played.</summary>
    public string m_worldName;
    public long m_worldUID;

    private void Awake() => instance = this;

    public long GetWorldUID() => m_worldUID;

    public string GetWorldName() => m_worldName;
}

/// <summary>
/// The world's prefabs: the children of its game object when it wakes, which then wait under an
/// inactive holder, out of the world, for Instantiate. Objects leave the world at the next frame.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly List<GameObject> m_destroy = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        GameObject holder = new GameObject("Prefabs");
        foreach (Transform child in transform)
        {
            m_prefabs.Add(child.gameObject);
        }
        holder.SetActive(false);
        holder.transform.SetParent(transform, false);
        m_prefabs.ForEach(prefab => prefab.transform.SetParent(holder.transform, false));
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);

    public void Destroy(GameObject go) => m_destroy.Add(go);

    private void Update()
    {
        m_destroy.ForEach(go => Object.Destroy(go));
        m_destroy.Clear();
    }
}

public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public string m_prefabName;
        public bool m_enable = true;
        public Heightmap.Biome m_biome;
        // Shown on the map wherever it stands.
        public bool m_iconAlways;
    }

    public class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public static ZoneSystem instance;

    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    private readonly List<LocationInstance> m_locationInstances = new List<LocationInstance>();

    private void Awake() => instance = this;

    public ICollection<LocationInstance> GetLocationList() => m_locationInstances;

    /// <summary>For the host: a location of that name placed at the point.</summary>
    public LocationInstance AddLocation(string name, Vector3 position, Heightmap.Biome biome = Heightmap.Biome.Meadows, bool icon = false)
    {
        ZoneLocation location = m_locations.Find(known => known.m_prefabName == name);
        if (location == null)
        {
            m_locations.Add(location = new ZoneLocation { m_prefabName = name, m_biome = biome, m_iconAlways = icon });
        }
        LocationInstance placed = new LocationInstance { m_location = location, m_position = position };
        m_locationInstances.Add(placed);
        return placed;
    }
}

public class Heightmap
{
    [System.Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = Meadows | Swamp | Mountain | BlackForest | Plains | AshLands | DeepNorth | Ocean | Mistlands,
    }
}
