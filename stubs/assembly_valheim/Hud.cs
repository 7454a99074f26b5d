// Stands in for the game's own assembly (assembly_valheim): what the screen shows the player
// (messages, NPC talk, the raven Hugin and its tutorials, the cursor) and the game's words.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static readonly MessageHud instance = new MessageHud();

    private readonly List<(MessageType type, string text, float time)> m_messages = new List<(MessageType, string, float)>();

    // A centre message replaces the one before it; top-left messages stack.
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool fromServer = false, bool showAlways = false)
    {
        if (type == MessageType.Center)
        {
            m_messages.RemoveAll(message => message.type == MessageType.Center);
        }
        m_messages.Add((type, Localization.instance.Localize(text), Time.unscaledTime));
    }

    /// <summary>For the host: the messages on screen, each for 4 s, as "Type: text" (none from before
    /// the host reset the clock).</summary>
    public List<string> GetMessages()
    {
        m_messages.RemoveAll(message => Time.unscaledTime - message.time > 4f || message.time > Time.unscaledTime);
        return m_messages.Select(message => message.type + ": " + message.text).ToList();
    }
}

public class Chat
{
    public static readonly Chat instance = new Chat();

    private GameObject m_talker;
    private string m_npcText;
    private float m_hideTime;

    /// <summary>An NPC says a text above its head for ttl seconds.</summary>
    public void SetNpcText(GameObject talker, float ttl, string topic, string text)
    {
        m_talker = talker;
        m_npcText = Localization.instance.Localize(topic + ": " + text);
        m_hideTime = Time.unscaledTime + ttl;
    }

    public bool IsDialogVisible(GameObject talker) => talker != null && talker == m_talker && Time.unscaledTime < m_hideTime;

    /// <summary>For the host: what an NPC is saying on screen, or null.</summary>
    public string GetNpcText() => IsDialogVisible(m_talker) ? m_npcText : null;
}

public class Tutorial : MonoBehaviour
{
    public static Tutorial instance;

    public GameObject m_ravenPrefab;

    // The raven's prefab waits under an inactive holder, out of the world (it does not wake), until
    // instantiated.
    private void Awake()
    {
        instance = this;
        GameObject holder = new GameObject("Prefabs");
        holder.transform.SetParent(transform, false);
        holder.SetActive(false);
        m_ravenPrefab = new GameObject("Raven");
        m_ravenPrefab.transform.SetParent(holder.transform, false);
        m_ravenPrefab.AddComponent<Raven>();
    }
}

/// <summary>Hugin: holds texts for the player, and says the next one unseen when talked to.</summary>
public class Raven : MonoBehaviour
{
    private class RavenText
    {
        public string m_key, m_topic, m_text;
    }

    public static bool m_tutorialsEnabled = true;

    private static Raven s_instance;
    private static readonly List<RavenText> m_tempTexts = new List<RavenText>();

    private void Awake() => s_instance = this;

    public static bool IsInstantiated() => s_instance != null;

    public static void AddTempText(string key, string topic, string text, string label, bool munin)
    {
        if (!m_tempTexts.Exists(known => known.m_key == key))
        {
            m_tempTexts.Add(new RavenText { m_key = key, m_topic = topic, m_text = text });
        }
    }

    /// <summary>For the host: the player talks to the raven, which says its text for 10 s.</summary>
    public static void Talk()
    {
        RavenText next = m_tempTexts.Find(text => !Player.m_localPlayer.HaveSeenTutorial(text.m_key));
        if (s_instance == null || next == null)
        {
            return;
        }
        Chat.instance.SetNpcText(s_instance.gameObject, 10f, next.m_topic, next.m_text);
        Player.m_localPlayer.SetSeenTutorial(next.m_key);
    }
}

// Plays a sound when its button is pressed.
public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;
}

public class GameCamera : MonoBehaviour
{
    private void Update() => UpdateMouseCapture();

    // The open map frees the cursor; play holds it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        bool free = Minimap.IsOpen();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        if (free)
        {
            ZCursor.Show();
        }
        else
        {
            ZCursor.Hide();
        }
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }

    public static bool Visible { get; private set; }

    public static void Show() => Visible = true;

    public static void Hide() => Visible = false;
}

public class Localization
{
    public static readonly Localization instance = new Localization();

    public static event Action OnLanguageChange;

    private string m_language = "English";

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        { "msg_pin_exist", "Pin already exists" }, { "msg_pin_added", "Pin added" }, { "se_corpserun_name", "Corpse Run" },
        { "biome_meadows", "Meadows" }, { "biome_swamp", "Swamp" }, { "biome_mountain", "Mountain" },
        { "biome_blackforest", "Black Forest" }, { "biome_plains", "Plains" }, { "biome_ashlands", "Ashlands" },
        { "biome_deepnorth", "Deep North" }, { "biome_ocean", "Ocean" }, { "biome_mistlands", "Mistlands" },
        { "enemy_eikthyr", "Eikthyr" }, { "enemy_gdking", "The Elder" }, { "enemy_bonemass", "Bonemass" }, { "enemy_dragon", "Moder" },
        { "enemy_goblinking", "Yagluth" }, { "enemy_seekerqueen", "The Queen" }, { "enemy_fader", "Fader" },
    };

    /// <summary>Each $token the table knows becomes its words; others stay as they are.</summary>
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", token => m_words.TryGetValue(token.Groups[1].Value, out string words) ? words : token.Value);

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language)
    {
        m_language = language;
        OnLanguageChange?.Invoke();
    }
}
