// Stands in for the game's own assembly (assembly_valheim): things in the world the player uses,
// and the networked object data they keep.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Pickable : MonoBehaviour
{
    // Zero: once picked it does not grow back.
    public float m_respawnTimeMinutes;
    public bool m_picked;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked)
        {
            return false;
        }
        SetPicked(true);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPicked(bool picked)
    {
        m_picked = picked;
    }
}

public class PickableItem : MonoBehaviour
{
    /// <summary>Picks the item up: it leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }
}

public class Bed : MonoBehaviour
{
    /// <summary>Sleeping here makes the bed the character's spawn point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        Game.instance.GetPlayerProfile().SetCustomSpawnPoint(GetSpawnPoint());
        return true;
    }

    public Vector3 GetSpawnPoint() => transform.position;
}

/// <summary>What a dead player leaves: its owner is the ZDO's s_owner.</summary>
public class TombStone : MonoBehaviour
{
    /// <summary>Recovering the tombstone gives its owner the corpse-run boost.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveBoost()
    {
        Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "$se_corpserun_name", 0, null, false);
    }
}

public class Container : MonoBehaviour
{
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO();

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;
}

public class ZDO
{
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();

    public void Set(int hash, long value) => m_longs[hash] = value;

    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long value) ? value : defaultValue;
}

public static class ZDOVars
{
    public static readonly int s_owner = "owner".GetStableHashCode();
}
