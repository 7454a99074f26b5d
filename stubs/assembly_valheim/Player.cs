// Stands in for the game's own assembly (assembly_valheim): the player, its controller and the
// character's profile, which keeps the map pins in a file as the game keeps them in the profile.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : MonoBehaviour
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private readonly HashSet<string> m_shownTutorials = new HashSet<string>();

    public long GetPlayerID() => Game.instance.GetPlayerProfile().GetPlayerID();

    /// <summary>Called as the player lands in the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSeenTutorial(string name)
    {
        m_shownTutorials.Add(name);
    }

    public bool HaveSeenTutorial(string name) => m_shownTutorials.Contains(name);

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool fromServer = false)
    {
        MessageHud.instance.ShowMessage(type, msg, amount, icon, fromServer, false);
    }
}

public class PlayerController : MonoBehaviour
{
    // The player's keys move it only while no map, menu or text field holds them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Minimap.IsOpen() && !Minimap.InTextInput();
}

/// <summary>
/// The character: its id, spawn point, custom data, and per world the map pins it saved. The file
/// holds one line per entry: "id", "data key value", "pin world x y z type checked owner name",
/// tab separated.
/// </summary>
public class PlayerProfile
{
    public readonly string m_filename;
    private readonly long m_playerID;
    private Vector3? m_customSpawnPoint;

    public PlayerProfile(string filename)
    {
        m_filename = filename;
        string id = Lines().FirstOrDefault(line => line[0] == "id")?[1];
        m_playerID = id != null ? long.Parse(id, CultureInfo.InvariantCulture) : System.Random.Shared.NextInt64(1L, long.MaxValue);
    }

    public long GetPlayerID() => m_playerID;

    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;

    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;

    public void SetCustomSpawnPoint(Vector3 point) => m_customSpawnPoint = point;

    private IEnumerable<string[]> Lines() => File.Exists(m_filename) ? File.ReadAllLines(m_filename).Select(line => line.Split('\t')) : new string[0][];

    private static string World() => ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);

    private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>Gives the player its custom data and puts this world's saved pins on the map.</summary>
    public void LoadPlayerData(Player player)
    {
        foreach (string[] line in Lines())
        {
            if (line[0] == "data")
            {
                player.m_customData[line[1]] = line[2];
            }
            else if (line[0] == "pin" && line[1] == World())
            {
                Minimap.instance.AddPin(new Vector3(F(line[2]), F(line[3]), F(line[4])), (Minimap.PinType)int.Parse(line[5]),
                    line[8], true, line[6] == "1", long.Parse(line[7]));
            }
        }
    }

    /// <summary>Writes the player's custom data and this world's saved pins; other worlds' pins stay.</summary>
    public void SavePlayerData(Player player)
    {
        List<string> lines = new List<string> { "id\t" + m_playerID.ToString(CultureInfo.InvariantCulture) };
        lines.AddRange(Lines().Where(line => line[0] == "pin" && line[1] != World()).Select(line => string.Join("\t", line)));
        lines.AddRange(player.m_customData.Select(data => "data\t" + data.Key + "\t" + data.Value));
        lines.AddRange(Minimap.instance.HostPins().Where(pin => pin.m_save).Select(pin => string.Join("\t", "pin", World(),
            pin.m_pos.x.ToString(CultureInfo.InvariantCulture), pin.m_pos.y.ToString(CultureInfo.InvariantCulture),
            pin.m_pos.z.ToString(CultureInfo.InvariantCulture), (int)pin.m_type, pin.m_checked ? "1" : "0", pin.m_ownerID, pin.m_name)));
        File.WriteAllLines(m_filename, lines);
    }
}
