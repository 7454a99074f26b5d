// The example host. It plays the game and its mod loader on the stand-ins (stubs/UnityEngine for
// the engine, stubs/BepInEx for the loader, stubs/assembly_valheim for the game): it points the
// loader at a config folder, loads the plug-in as the loader does, builds a small world and then
// runs typed commands, each a player's action or a game event (see Run), printing what changed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace NormeNia.Example;

public sealed class Session
{
    // What Better Map would have named a pin of each of its categories (0 ore, 1 pickable, ...).
    private static readonly string[] BetterMapNames =
        { "Copper Deposit", "Raspberries", "Crypt", "Camp", "Greydwarf Nest", "Runestone", "Beehive", "Tin", "Treasure", "Boss" };

    public readonly string ConfigDir;
    public static BaseUnityPlugin Plugin { get; private set; }
    /// <summary>True once quit has run: the game has shut down and saved.</summary>
    public bool Done { get; private set; }
    private StringWriter _out;

    public static Minimap Map => Minimap.instance;
    public static Player Me => Player.m_localPlayer;

    /// <summary>Stands for a Better Map build the loader has loaded (--bettermap): only its GUID matters.</summary>
    [BepInPlugin("xtav1m.bettermap", "Better Map", "1.0.0")]
    public sealed class BetterMapPlugin : BaseUnityPlugin
    {
    }

    /// <summary>Loads the plug-in with its settings in configDir (and Better Map with it, if asked)
    /// and builds the world, the player at the origin.</summary>
    public Session(string configDir, string world = "Midgard", bool betterMap = false)
    {
        Host.Reset();
        // The plug-in loads once a process, as in the game; later sessions keep its settings folder.
        Directory.CreateDirectory(ConfigDir = Plugin != null ? Paths.ConfigPath : Path.GetFullPath(configDir));
        Paths.ConfigPath = ConfigDir;
        Plugin ??= Chainloader.Load(typeof(NormeNia.Plugin).Assembly)[0];
        Chainloader.PluginInfos.Remove("xtav1m.bettermap");
        if (betterMap)
            Chainloader.LoadPlugin(typeof(BetterMapPlugin));

        ZNet net = new GameObject("ZNet").AddComponent<ZNet>();
        net.m_worldName = world;
        net.m_worldUID = (uint)world.GetStableHashCode();
        // The prefabs: a plant that does not grow back, one that does, an item, an ore rock.
        GameObject scene = new GameObject("ZNetScene");
        foreach (var (name, part) in new[] { ("Pickable_Mushroom", typeof(Pickable)), ("RaspberryBush", typeof(Pickable)),
            ("Pickable_Stone", typeof(PickableItem)), ("rock4_copper", typeof(ZNetView)) })
            new GameObject(name, part).transform.SetParent(scene.transform, false);
        scene.transform.Find("RaspberryBush").GetComponent<Pickable>().m_respawnTimeMinutes = 300f;
        scene.AddComponent<ZNetScene>();
        ZoneSystem zones = new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
        zones.AddLocation("Eikthyrnir", new Vector3(400f, 0f, -300f), Heightmap.Biome.Meadows, true);
        zones.AddLocation("GDKing", new Vector3(-1500f, 0f, 900f), Heightmap.Biome.BlackForest, true);
        zones.AddLocation("Crypt4", new Vector3(800f, 0f, 700f), Heightmap.Biome.BlackForest);
        zones.AddLocation("Vendor_BlackForest", new Vector3(-600f, 0f, -500f), Heightmap.Biome.BlackForest, true);
        GameObject game = new GameObject("Game", typeof(Game));
        Game.instance.m_playerProfile = new PlayerProfile(Path.Combine(ConfigDir, "character.txt"));
        game.AddComponent<Tutorial>();
        game.AddComponent<Minimap>();
        game.AddComponent<GameCamera>();
        Game.instance.SpawnPlayer(Vector3.zero);
        Host.Frame();
    }

    public static void Main(string[] args)
    {
        string Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        string config = Arg("--config") ?? Path.Combine(Path.GetTempPath(), "normenia-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Console.WriteLine("config: " + Path.GetFullPath(config));
        Session session = new Session(config, Arg("--world") ?? "Midgard", args.Contains("--bettermap"));
        Console.WriteLine("world: " + ZNet.instance.GetWorldName() + ", uid " + ZNet.instance.GetWorldUID() + "; player at 0,0");
        string line;
        while (!session.Done && (line = Console.ReadLine()) != null)
            Console.Write(session.Run(line));
        if (!session.Done)
            Console.Write(session.Run("quit"));
    }

    /// <summary>Runs one command and returns what it printed: its own lines, the plug-in's log,
    /// errors thrown meanwhile, and each line of the view that went ("- ") or came ("+ ").</summary>
    public string Run(string line)
    {
        TextWriter console = Console.Out;
        Console.SetOut(_out = new StringWriter());
        int errors = Host.Errors.Count;
        try
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length > 0 && !w[0].StartsWith("#"))
            {
                List<string> before = View();
                string verb = w[0].ToLowerInvariant();
                Do(verb, w, line.Trim().Substring(w[0].Length).Trim());
                if (verb != "show")
                {
                    // Every command but show lets a frame pass, so the map shows what it did.
                    Frames(1);
                    List<string> after = View();
                    before.Except(after).ToList().ForEach(l => Say("- " + l));
                    after.Except(before).ToList().ForEach(l => Say("+ " + l));
                }
            }
        }
        catch (Exception e)
        {
            Say("error: " + e.Message);
        }
        finally
        {
            Console.SetOut(console);
        }
        foreach (Exception e in Host.Errors.Skip(errors))
            Say("error: " + e.GetType().Name + ": " + e.Message);
        return _out.ToString();
    }

    private void Do(string verb, string[] w, string rest)
    {
        switch (verb)
        {
            case "pin":
                Minimap.PinType? type = w.Length > 4 ? PinTypeOf(w[^1]) : null;
                PlaceByHand(At(w[1], w[2]), string.Join(" ", w.Skip(3).Take(w.Length - (type.HasValue ? 4 : 3))), type);
                break;
            case "bettermap":
                BetterMap(rest);
                break;
            case "spawn":
                Me.OnSpawned();
                break;
            case "map":
            case "minimap":
                Map.SetMapMode(verb == "map" ? Minimap.MapMode.Large : Minimap.MapMode.Small);
                break;
            case "at":
                Point(Map.WorldToScreenPoint(At(w[1], w[2])));
                break;
            case "point":
                Point(new Vector3(F(w[1]), F(w[2]), 0f));
                break;
            case "click":
            case "shiftclick":
            case "rightclick":
                Tap(verb == "rightclick" ? KeyCode.Mouse1 : KeyCode.Mouse0, verb == "shiftclick" ? KeyCode.LeftShift : KeyCode.None);
                break;
            case "wheel":
                float zoom = Map.LargeZoom;
                int notches = int.Parse(w[1]);
                Hold(Modifier(w), true);
                // A notch a frame, as a wheel sends them; then the frames the easing takes.
                for (int i = 0; i < Math.Abs(notches); i++)
                {
                    Input.mouseScrollDelta = new Vector2(0f, Math.Sign(notches));
                    Frames(1);
                }
                Frames(60);
                Hold(Modifier(w), false);
                Say($"zoom {zoom:0.0000} -> {Map.LargeZoom:0.0000}");
                break;
            case "key":
                Tap(Enum.Parse<KeyCode>(w[1], true), Modifier(w));
                break;
            case "drag":
                // The icon picker's place is set by dragging it.
                Vector3 from = Input.mousePosition;
                Input.SetKey(KeyCode.Mouse0, true);
                for (int i = 0; i <= 10; i++)
                {
                    Input.mousePosition = Vector3.Lerp(from, new Vector3(F(w[1]), F(w[2]), 0f), i / 10f);
                    Frames(1);
                }
                Input.SetKey(KeyCode.Mouse0, false);
                break;
            case "ui":
                Ui(rest);
                break;
            case "type":
                if (!Host.Type(rest))
                    Say("no text field has the focus");
                break;
            case "frames":
                Frames(int.Parse(w[1]) - 1);
                break;
            case "bed":
                GameObject bed = new GameObject("bed", typeof(Bed));
                bed.transform.position = At(w[1], w[2]);
                bed.GetComponent<Bed>().Interact(Me, false, false);
                break;
            case "pick":
            case "pickup":
                GameObject thing = Object.Instantiate(ZNetScene.instance.GetPrefab(w[1]) ?? throw new ArgumentException("no prefab " + w[1]), At(w[2], w[3]), Quaternion.identity);
                Say("taken: " + (verb == "pick" ? thing.GetComponent<Pickable>().Interact(Me, false, false) : thing.GetComponent<PickableItem>().Interact(Me, false, false)));
                break;
            case "die":
                Map.AddPin(At(w[1], w[2]), Minimap.PinType.Death, "", true, false);
                Tomb(At(w[1], w[2]));
                break;
            case "recover":
                TombStone tomb = Object.FindObjectsOfType<TombStone>().FirstOrDefault(t => Utils.DistanceXZ(t.transform.position, At(w[1], w[2])) < 5f) ?? Tomb(At(w[1], w[2]));
                if (w.Length > 3)
                    tomb.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_owner, Me.GetPlayerID() + 1);
                tomb.GiveBoost();
                Object.Destroy(tomb.gameObject);
                break;
            case "vegvisir":
                Game.instance.DiscoverClosestLocation(w[1], At(w[^2], w[^1]), string.Join(" ", w.Skip(2).Take(w.Length - 4)), (int)Minimap.PinType.Boss, true);
                break;
            case "share":
                string shared = Encoding.UTF8.GetString(Map.GetSharedMapData());
                Say("the table would carry " + (shared.Length == 0 ? "no pins" : shared.Split('\n').Length + " pins: " + shared.Replace("\n", " | ")));
                break;
            case "language":
                Localization.instance.SetLanguage(rest);
                break;
            case "talk":
                Raven.Talk();
                break;
            case "quit":
                Game.instance.Shutdown();
                Done = true;
                break;
            case "set":
                ConfigEntryBase entry = Entry(rest, out string value);
                string old = entry.GetSerializedValue();
                entry.SetSerializedValue(value);
                Say($"{entry.Definition}: {old} -> {entry.GetSerializedValue()}");
                break;
            case "drawer":
                Drawer(rest);
                break;
            case "show":
                View().ForEach(Say);
                break;
            default:
                Say("unknown command");
                break;
        }
    }

    // The player opens the large map (centred on the point where it is out of sight), types the
    // name and clicks the point; the map is then left as it was.
    private void PlaceByHand(Vector3 at, string name, Minimap.PinType? type)
    {
        Minimap.MapMode was = Map.m_mode;
        Map.SetMapMode(Minimap.MapMode.Large);
        Frames(1);
        if (!new Rect(0f, 0f, Screen.width, Screen.height).Contains(Map.WorldToScreenPoint(at)))
        {
            Map.ShowPointOnMap(at);
            Frames(1);
        }
        if (type.HasValue)
            Map.SelectIcon(type.Value);
        Map.m_nameInput.text = name;
        Point(Map.WorldToScreenPoint(at));
        Tap(KeyCode.Mouse0, KeyCode.None);
        Map.SetMapMode(was);
    }

    // Better Map keeps its pins' text on the character and its pins, unowned, on the map.
    private void BetterMap(string text)
    {
        Me.m_customData["BetterMap.pinned"] = text;
        int put = 0;
        foreach (string[] part in text.Split('|').Select(p => p.Split(';')).Where(p => p.Length == 4 && p[0] == ZNet.instance.GetWorldUID().ToString()))
        {
            Vector3 at = new Vector3(F(part[2]), 0f, F(part[3]));
            int category = int.Parse(part[1]);
            if (Map.HostPins().Exists(p => Utils.DistanceXZ(p.m_pos, at) < 1f))
                continue;
            Map.AddPin(at, Minimap.PinType.Icon3, category < BetterMapNames.Length ? BetterMapNames[category] : "Pin", true, false);
            put++;
        }
        Say(put + " of its pins put on the map");
    }

    // NAME#N takes the Nth match; a name no object has may be a text shown.
    private void Ui(string name)
    {
        Match nth = Regex.Match(name, @"^(.+)#(\d+)$");
        int skip = nth.Success ? int.Parse(nth.Groups[2].Value) - 1 : 0;
        name = nth.Success ? nth.Groups[1].Value : name;
        Transform found = Object.FindObjectsOfType<Transform>().Where(t => t.name == name).Skip(skip).FirstOrDefault()
            ?? Object.FindObjectsOfType<TMP_Text>().Where(t => Plain(t.text) == name).Skip(skip).FirstOrDefault()?.transform;
        if (found == null)
        {
            Say("no UI element named " + name);
            return;
        }
        Vector3[] corners = new Vector3[4];
        ((RectTransform)found).GetWorldCorners(corners);
        Vector3 centre = (corners[0] + corners[2]) * 0.5f;
        // A cell scrolled out of its list's view cannot be clicked.
        for (Transform up = found; up; up = up.parent)
            if (up.GetComponent<RectMask2D>() && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)up, centre))
            {
                Say($"{name} is out of its list's view at {Xy(centre)}: scroll the list (point over it, wheel) first");
                return;
            }
        Input.mousePosition = centre;
        Tap(KeyCode.Mouse0, KeyCode.None);
        Say($"clicked {name} at {Xy(centre)} (from {Xy(corners[0])} to {Xy(corners[2])})");
    }

    // The settings window draws the entry: its name, section and words, and its own drawer if it has one.
    private void Drawer(string rest)
    {
        ConfigEntryBase entry = Entry(rest, out string choice);
        object tag = entry.Description.Tags?.FirstOrDefault(t => t.GetType().Name == "ConfigurationManagerAttributes");
        object Field(string field) => tag?.GetType().GetField(field)?.GetValue(tag);
        Say($"{entry.Definition}: shown as \"{Field("DispName") ?? entry.Definition.Key}\" in \"{Field("Category") ?? entry.Definition.Section}\", value {entry.GetSerializedValue()}");
        Say("description: " + entry.Description.Description.Replace("\n", " / "));
        if (!(Field("CustomDrawer") is Action<ConfigEntryBase> draw))
        {
            Say("no drawer of its own");
            return;
        }
        // With a choice, that button is pressed, and the drawer drawn again to show what came of it.
        for (int pass = 0; pass < (choice.Length > 0 ? 2 : 1); pass++)
        {
            GUI.Drawn.Clear();
            if (pass == 0 && choice.Length > 0)
                GUI.Press(choice);
            draw(entry);
            Say((pass == 0 ? "drawn: " : "then: ") + string.Join("  ", GUI.Drawn.Select(d => (d.On ? "[x] " : "[ ] ") + d.Text)) + ", value " + entry.GetSerializedValue());
        }
    }

    // "Section Key rest", "Section-without-number Key rest" or "Key rest"; the rest comes back.
    private ConfigEntryBase Entry(string line, out string rest)
    {
        for (int form = 0; form < 3; form++)
            foreach (ConfigDefinition d in Plugin.Config.Keys)
            {
                string head = (form == 0 ? d.Section + " " : form == 1 ? Regex.Replace(d.Section, @"^\d+ ", "") + " " : "") + d.Key;
                if (line.Equals(head, StringComparison.OrdinalIgnoreCase) || line.StartsWith(head + " ", StringComparison.OrdinalIgnoreCase))
                {
                    rest = line.Substring(head.Length).Trim();
                    return Plugin.Config[d];
                }
            }
        throw new ArgumentException("no setting " + line);
    }

    /// <summary>What the player sees, a line each: the map, each pin, the hover label, the open panels, the key hints and the messages.</summary>
    public static List<string> View()
    {
        var v = new List<string>();
        Rect uv = Map.m_mapImageLarge.uvRect;
        float size = Map.m_textureSize * Map.m_pixelSize;
        v.Add($"map: {Map.m_mode}, zoom {Map.LargeZoom:0.0000}, centre {Xz(new Vector3((uv.center.x - 0.5f) * size, 0f, (uv.center.y - 0.5f) * size))}");
        foreach (Minimap.PinData p in Map.HostPins())
        {
            Image icon = p.m_iconElement;
            Transform badge = icon ? icon.transform.Find("LanrorioBadge") : null;
            Minimap.PinNameData label = p.m_NamePinData;
            v.Add($"pin: {(string.IsNullOrEmpty(p.m_name) ? "-" : p.m_name)} | {TypeName(p.m_type)} | at {Xz(p.m_pos)} | "
                + (!icon ? (RectTransformUtility.RectangleContainsScreenPoint(Map.m_mapImageLarge.rectTransform, Map.WorldToScreenPoint(p.m_pos)) ? "not drawn yet" : "outside the view") : p.m_uiElement.gameObject.activeSelf ? "shown at " + Xy(icon.transform.position) : "hidden")
                + (icon ? $" | #{ColorUtility.ToHtmlStringRGB(icon.color)} alpha {icon.color.a:0.00}" : "")
                + (icon && icon.transform.localScale.x != 1f ? $" | scale {icon.transform.localScale.x:0.0#}" : "")
                + (label != null && label.PinNameRectTransform.gameObject.activeSelf ? $" | label \"{Plain(label.PinNameText.text)}\"" : " | no label")
                + (label != null && label.PinNameRectTransform.localScale.x != 1f ? $" scaled {label.PinNameRectTransform.localScale.x:0.0#}" : "")
                + (badge ? $" | badge {badge.Find("Count").GetComponent<TMP_Text>().text} ring #{ColorUtility.ToHtmlStringRGB(badge.Find("Ring").GetComponent<Image>().color)}" : "")
                + (p.m_checked ? " | crossed out" : "") + (p.m_ownerID != 0L ? " | shared by " + p.m_ownerID : ""));
        }
        // The hover label, and the cluster popup, which stands in the label's stead.
        Transform hover = Map.m_pinRootLarge.Find("LanrorioPins_HoverOrigin"), popup = Named("LanrorioPins_ClusterPopup");
        if (hover && (hover.gameObject.activeSelf || popup))
            v.Add((hover.gameObject.activeSelf ? "hover: " : "hover, not shown for the popup: ") + Plain(hover.GetComponent<TMP_Text>().text));
        Panel(v, "popup", popup, 0);
        Panel(v, "inspector", Named("LanrorioPins_ClusterInspector"), 0);
        Transform fan = Named("LanrorioPins_Spiderfy");
        if (fan)
            v.Add("fan: " + string.Join(", ", Kids(fan).Where(k => k.name == "Pin").Select(k => "pick at " + Xy(k.position))));
        Panel(v, "setup", Named("LanrorioPinsSetup"), 0);
        Panel(v, "picker", Named("LanrorioPins_IconPicker"), 0);
        Transform hints = Map.m_largeRoot.transform.Find("KeyHints/keyboard_hints");
        if (hints.gameObject.activeInHierarchy)
            v.AddRange(Kids(hints).Select(k => "hint: " + string.Join(" | ", Words(k))));
        v.AddRange(MessageHud.instance.GetMessages().Select(m => "message: " + m));
        v.AddRange(Application.OpenedURLs.Select(u => "opened in the browser: " + u));
        if (Chat.instance.GetNpcText() != null)
            v.Add("Hugin says: " + Plain(Chat.instance.GetNpcText()));
        return v;
    }

    // A part with a few words is one line; a bigger one gives its own words, then a line per part.
    private static void Panel(List<string> v, string head, Transform t, int depth)
    {
        if (!t)
            return;
        List<string> words = Words(t);
        List<Transform> parts = Kids(t).Where(k => Mark(k) == null && Words(k).Count > 0).ToList();
        bool whole = depth > 0 && words.Count <= 4 || parts.Count == 0;
        List<string> own = whole ? words : Kids(t).Where(k => Mark(k) != null).SelectMany(Words).ToList();
        v.Add(new string(' ', 2 * depth) + head + (own.Count == 1 && own[0] == head ? "" : own.Count > 0 ? ": " + string.Join(" | ", own) : ""));
        if (!whole)
            parts.ForEach(k => Panel(v, k.name, k, depth + 1));
    }

    private static List<string> Words(Transform t)
    {
        string mark = Mark(t);
        if (mark != null)
            return mark.Length > 0 ? new List<string> { mark } : new List<string>();
        List<string> words = Kids(t).SelectMany(Words).ToList();
        // A cell of an icon grid is named by its icon.
        return t.name == "Cell" && words.Count > 0 ? new List<string> { t.GetChild(0).name + " (" + string.Join(", ", words) + ")" } : words;
    }

    // A text, or an image that tells something (a tick box, a colour, the chosen cell's frame);
    // null for anything else.
    private static string Mark(Transform t)
    {
        TMP_Text text = t.GetComponent<TMP_Text>();
        if (text)
            return text.enabled ? Plain(text.text) : "";
        Image image = t.GetComponent<Image>();
        if (!image || !image.enabled)
            return null;
        if (t.name == "Check")
            return image.color.a > 0.5f ? "[x]" : "[ ]";
        if (t.name == "Colour" || t.name.StartsWith("Recent"))
            return image.color.a < 0.2f ? "no colour" : "#" + ColorUtility.ToHtmlStringRGB(image.color);
        return t.name == "Frame" && image.color == new Color(1f, 0.82f, 0.3f, 1f) ? "chosen" : null;
    }

    private static IEnumerable<Transform> Kids(Transform t) => t.Cast<Transform>().Where(k => k.gameObject.activeSelf);

    private static Transform Named(string name) => Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name);

    private static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]*>", "").Replace("\n", " / ").Trim();

    // The mod's own icons are pin types 100 and up, one per PinIcon.
    private static Minimap.PinType? PinTypeOf(string text) => Enum.TryParse(text, true, out Minimap.PinType type) ? type
        : Enum.TryParse(text, true, out PinIcon icon) ? (Minimap.PinType)(100 + (int)icon) : null;

    private static string TypeName(Minimap.PinType type) => (int)type >= 100 ? ((PinIcon)((int)type - 100)).ToString() : type.ToString();

    private static string Xz(Vector3 at) => $"{at.x:0},{at.z:0}";

    private static string Xy(Vector3 at) => $"{at.x:0},{at.y:0}";

    private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static Vector3 At(string x, string z) => new Vector3(F(x), 0f, F(z));

    private static KeyCode Modifier(string[] w) => w[^1] == "ctrl" ? KeyCode.LeftControl : w[^1] == "shift" ? KeyCode.LeftShift : KeyCode.None;

    private void Say(string line) => _out.WriteLine(line);

    private static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
            Host.Frame();
    }

    private static void Hold(KeyCode key, bool held)
    {
        if (key != KeyCode.None)
            Input.SetKey(key, held);
    }

    // Press in one frame, let go in the next, with the modifier held meanwhile.
    private static void Tap(KeyCode key, KeyCode modifier)
    {
        Hold(modifier, true);
        Input.SetKey(key, true);
        Frames(1);
        Input.SetKey(key, false);
        Frames(1);
        Hold(modifier, false);
        // Half a second more, for what the press set going (a glide, a fade) to come to rest.
        Frames(30);
    }

    private void Point(Vector3 screen)
    {
        Input.mousePosition = screen;
        Frames(1);
        Vector3 world = Map.ScreenToWorldPoint(screen);
        Say($"pointer at {Xy(screen)}, over the map's {Xz(world)}");
    }

    private static TombStone Tomb(Vector3 at)
    {
        GameObject tomb = new GameObject("Player_tombstone", typeof(ZNetView), typeof(TombStone));
        tomb.transform.position = at;
        tomb.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_owner, Me.GetPlayerID());
        return tomb.GetComponent<TombStone>();
    }
}
