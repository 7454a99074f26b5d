// One short test per thing the player does with the mod, played as the player would through the
// example host, on the plug-in as the loader loaded it.
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using NormeNia.Example;
using UnityEngine;
using Xunit;

namespace NormeNia.Tests;

/// <summary>
/// Each test feeds text commands to the example host through Run. It then checks the host's text
/// view in Seen, the settings file under Dir, the map's pins, or the mod's own records.
/// </summary>
public class JobTests : Fixture
{
    /// <summary>
    /// Opaque red: it paints a style that is saved and read back after a restart, so the colour
    /// compared there must keep alpha 1.
    /// </summary>
    private static readonly Color Red = new Color(1f, 0f, 0f, 1f);

    /// <summary>
    /// Checks what exists right after start-up, before any command (the settings file, the English
    /// template and the applied patches), then a language switch and a drawer choice.
    /// </summary>
    [Fact]
    public void Start_WritesSettingsAndTemplate_RelabelsByLanguage_DrawsChoiceButtons()
    {
        // In the settings file, the ConfirmDelete comment opens with its plain sentence, then an
        // empty ## line, then the longer text.
        Assert.Contains("## Ask before a right-click deletes a pin.\n## \n## AutoPinsOnly asks", File.ReadAllText(Config.ConfigFilePath));
        // The template lists keys with empty values, both for text the mod says (carturpins_
        // prefix) and for settings text (cfg. prefix).
        string template = File.ReadAllText(Path.Combine(Dir, "carturpins_names_english_template.txt"));
        Assert.Contains("carturpins_desc_copper=", template);
        Assert.Contains("cfg.ClusterClickAction.plain=", template);
        // Every HarmonyPatch attribute in the plug-in's assembly must name a method whose patch
        // owners include Plugin.Guid, so each declared patch was really applied.
        foreach (HarmonyPatch patch in typeof(Plugin).Assembly.GetTypes().SelectMany(t => t.GetCustomAttributes<HarmonyPatch>()))
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(patch.info.declaringType, patch.info.methodName)).Owners);

        // A file for a language name the game does not know still loads: it renames the setting
        // and one of its values.
        File.WriteAllText(Path.Combine(Dir, "carturpins_names_klingon.txt"), "cfg.ClusterClickAction.name=Klick\nval.ClusterClickAction.Spiderfy=Fan out\n");
        // The drawer command presses the choice by its translated label, Fan out, not by its value
        // name.
        string drawn = Run("language Klingon", "drawer ClusterClickAction Fan out");
        Assert.Contains("shown as \"Klick\"", drawn);
        // Values without a line in the file keep their English labels; the stored value stays
        // Spiderfy whatever the label.
        Assert.Contains("then: [ ] Zoom  [ ] Inspector  [x] Fan out, value Spiderfy", drawn);
        // A choice made in the drawer is written to the settings file at once.
        Assert.Contains("ClusterClickAction = Spiderfy", File.ReadAllText(Config.ConfigFilePath));
    }

    [Fact]
    public void Clusters_FormWithBadge_MixByTier_SplitOnZoom_OffShowsAll()
    {
        // A cluster outside the view comes first: its marker is gone, and the pins after it are still drawn.
        for (int z = 0; z <= 20; z += 10)
            Auto(PinCategory.Ore, "Tin", 3000, z);
        // Three Copper pins some 15 to 30 m apart, close enough at the opening zoom to group under
        // one marker.
        Auto(PinCategory.Ore, "Copper", 100, 100);
        Auto(PinCategory.Ore, "Copper", 130, 100);
        Auto(PinCategory.Ore, "Copper", 115, 120);
        // A different kind inside the copper's range, left out until mixed clusters are allowed.
        Auto(PinCategory.Camp, "Fuling Village", 120, 90);
        // Members of a cluster are drawn hidden while one pin stands as the marker, so three
        // copper pins give two hidden.
        int Hidden() => Session.View().Count(l => l.StartsWith("pin: Copper") && l.Contains("| hidden"));
        Run("map");
        // The badge shows the count; the ring colour differs between this one-kind cluster and the
        // mixed one below.
        Assert.Contains("badge 3 ring #D9D1BD", Seen);
        Assert.Contains("pin: Tin | OreTin | at 3000,0 | outside the view", Seen);
        Assert.Equal(2, Hidden());
        // With mixing on, the camp joins, and four pins stand behind one marker.
        Run("set MixedCategoryClusters true");
        Assert.Contains("badge 4 ring #73BFCC", Seen);
        // Positive wheel notches zoom in (LargeZoom falls); twelve of them around the group's
        // middle pull the pins out of range, so every cluster dissolves.
        Run("at 115 107", "wheel 12");
        Assert.DoesNotContain("badge", Seen);
        Assert.Equal(0, Hidden());
        // Zooming back out and then turning clustering off must also leave every pin drawn.
        Run("wheel -12", "set ClusterPins false");
        Assert.DoesNotContain("badge", Seen);
        Assert.Equal(0, Hidden());
    }

    [Fact]
    public void Hover_LabelsAutoYoursSharedAndCluster_WithPopup()
    {
        Auto(PinCategory.Dungeon, "Crypt", -200, 0);
        // A non-zero owner marks the pin as another player's, which the hover names Shared.
        Session.Map.AddPin(new Vector3(-200, 0, 200), Minimap.PinType.Icon0, "Theirs", true, false, 42L);
        for (int x = 100; x <= 130; x += 15)
            Auto(PinCategory.Ore, "Copper", x, 100);
        // Eight more copper pins, each with its own name, join the three above in one cluster of
        // eleven.
        for (int i = 1; i <= 8; i++)
            Auto(PinCategory.Ore, "Copper", 100 + 4 * i, 110, "Vein " + i);
        Run("pin -100 0 Mine", "map");
        Assert.Contains("hover: Auto pin", Run("at -200 0"));
        // The hovered icon grows to 1.3 times its size and gets its label.
        Assert.Contains("scale 1.3 | label \"Crypt\"", Seen);
        Assert.Contains("hover: Your pin", Run("at -100 0"));
        Assert.Contains("hover: Shared pin", Run("at -200 200"));
        // Hovering a marker opens its popup: the title counts all eleven and offers a zoom on
        // click, Row0 gathers the three named Copper with a distance, and a last line counts what
        // the rows leave out.
        Run("at 115 100");
        Assert.Contains("11 x Copper  (click to zoom in)", Seen);
        Assert.Contains("Row0: Copper | x3 | 141 m", Seen);
        Assert.Contains("+ 1 more kinds", Seen);
    }

    [Fact]
    public void ClusterClick_ZoomsInspectsAndFansPerSetting()
    {
        for (int x = 100; x <= 130; x += 15)
            Auto(PinCategory.Ore, "Copper", x, 100);
        // By default a marker click zooms in and centres on the cluster, here at zoom 0.05.
        Run("map", "at 115 100", "click");
        Assert.Contains("map: Large, zoom 0.0500, centre 115,100", Seen);

        // Four notches out let the three regroup before the Inspector action is tried.
        Run("wheel -4", "set ClusterClickAction Inspector", "at 115 100", "click");
        Assert.Contains("inspector: 3 pins", Seen);
        Assert.Equal(3, Session.View().Count(l => l.Contains("Row: Copper | Ore")));
        // The search box filters the rows by name; zzz matches none.
        Run("ui Search", "type zzz");
        Assert.DoesNotContain("Row: Copper", Seen);
        // A click on empty map closes the inspector.
        Run("at 600 600", "click");
        Assert.DoesNotContain("inspector", Seen);
        // Choosing the third row closes the inspector, centres on that member at 130,100 and
        // leaves its pin drawn.
        Run("at 115 100", "click", "ui Row#3");
        Assert.DoesNotContain("inspector", Seen);
        Assert.Contains("centre 130,100", Seen);
        Assert.Contains("Copper | OreCopper | at 130,100 | shown", Seen);

        // Eight notches out regroup the pins; Spiderfy fans the members out on screen and prints
        // where one can be picked.
        Run("wheel -8", "set ClusterClickAction Spiderfy", "at 115 100", "click");
        // Groups 1 and 2 of the match are the printed coordinates, which the point command takes
        // as they are.
        string[] pick = Regex.Match(Seen, @"fan: pick at (\d+),(\d+)").Groups.Values.Skip(1).Select(g => g.Value).ToArray();
        Run($"point {pick[0]} {pick[1]}", "click");
        Assert.DoesNotContain("fan:", Seen);
        // Any of the three members may be the one printed, so each of their centres passes.
        Assert.Matches(@"centre 1(00|15|30),100", Seen);
    }

    [Fact]
    public void SmoothZoom_EasesTowardsCursor_PrecisionKey_OffGivesGameZoom()
    {
        // The view starts at zoom 0.1, centred on 0,0, with the cursor over world 1000,0.
        Run("map", "at 1000 0");
        // One notch divides the zoom by 1.2 and keeps the point under the cursor fixed: the centre
        // moves 1000 × (1 − 0.0833 / 0.1) ≈ 167 m towards it.
        Assert.Contains("zoom 0.1000 -> 0.0833", Run("wheel 1"));
        Assert.Contains("centre 167,0", Seen);
        // Shift gives the precision step, a division by 1.05 (0.0833 / 1.05 ≈ 0.0794).
        Assert.Contains("zoom 0.0833 -> 0.0794", Run("wheel 1 shift"));
        Run("set SmoothMapZoom false");
        // With smooth zoom off, the game's own step applies, and the centre moves by the game's
        // rule.
        Assert.Contains("zoom 0.0794 -> 0.0714", Run("wheel 1"));
        Assert.Contains("centre 206,0", Seen);
        // Once the pin icons panel has been clicked, the wheel leaves the zoom alone.
        Run("set SmoothMapZoom true", "ui Pin icons");
        Assert.Contains("zoom 0.0714 -> 0.0714", Run("wheel 1"));
    }

    [Fact]
    public void Delete_AsksForAutoPins_RefusesClusters_CtrlZRestores()
    {
        Auto(PinCategory.Dungeon, "Crypt", -200, 0);
        for (int x = 100; x <= 130; x += 15)
            Auto(PinCategory.Ore, "Copper", x, 100);
        // The player's own pin goes on the first right-click, because the default mode asks only
        // before deleting an auto pin.
        Run("pin -100 0 Mine", "map", "at -100 0", "rightclick");
        Assert.Null(Pin("Mine"));
        // The first right-click on an auto pin only warns; a second one on the same pin deletes
        // it.
        Assert.Contains("Right-click again to delete Crypt (auto pin)", Run("at -200 0", "rightclick"));
        Assert.NotNull(Pin("Crypt"));
        Run("rightclick");
        Assert.Null(Pin("Crypt"));
        // A marker that stands for several pins is never deleted, so all three copper pins stay.
        Assert.Contains("This stands for 3 pins - zoom in to remove one", Run("at 115 100", "rightclick"));
        Assert.Equal(3, Session.Map.HostPins().Count(p => p.m_name == "Copper"));
        // Ctrl+Z brings back the newest deletion (Crypt rather than Mine) and indexes it as the
        // mod's own pin again.
        Assert.Contains("Restored Crypt", Run("key Z ctrl"));
        Assert.NotNull(Pin("Crypt"));
        Assert.True(PinRecord.IsIndexedOurs(Pin("Crypt")));
    }

    [Fact]
    public void KeyHints_AndHidingKeys()
    {
        Auto(PinCategory.Dungeon, "Crypt", -200, 0);
        Run("pin -100 0 Mine", "map");
        // Opening the map shows one hint per key, naming the action it will take.
        foreach (string hint in new[] { "hint: H | All Pins", "hint: L | Labels On", "hint: P | Setup", "hint: Shift | Change Icon" })
            Assert.Contains(hint, Seen);
        // H steps the pin filter, first to the player's own pins only, which hides the auto pin.
        Run("key H");
        Assert.Contains("hint: H | Mine Only", Seen);
        Assert.Contains("Crypt | DungeonStairs | at -200,0 | hidden", Seen);
        Assert.Contains("Mine | Icon0 | at -100,0 | shown", Seen);
        // The next step shows auto pins only and hides the hand pin.
        Run("key H");
        Assert.Contains("hint: H | Auto Only", Seen);
        Assert.Contains("Mine | Icon0 | at -100,0 | hidden", Seen);
        // Two more presses come round to a mode that draws the auto pin again, and L turns every
        // label off.
        Run("key H", "key H", "key L");
        Assert.Contains("hint: L | Labels Off", Seen);
        Assert.Contains("Crypt | DungeonStairs | at -200,0 | shown", Seen);
        Assert.DoesNotContain("label \"", Seen);
    }

    [Fact]
    public void IconPicker_ChoosesNextPinIcon_ShiftClickRepoints_FilterFades_DragSaves()
    {
        Auto(PinCategory.Dungeon, "Crypt", -200, 0);
        // Picking a cell marks that icon as the one for new pins.
        Run("map", "ui Cell#3");
        Assert.Contains("(chosen)", Seen);
        Run("pin 50 50 Here");
        Minimap.PinType chosen = Pin("Here").m_type;
        // Types above 100 are the mod's icons; elsewhere an icon's type is 100 plus its PinIcon
        // value.
        Assert.True((int)chosen > 100);
        // Shift-click on an existing pin gives it the chosen icon.
        Run("at -200 0", "shiftclick");
        Assert.Equal(chosen, Pin("Crypt").m_type);
        // Picking a game icon drops the chosen mark.
        Run("ui Icon0");
        Assert.DoesNotContain("(chosen)", Seen);

        // Filter text fades pins whose names do not match to alpha 0.15 and leaves matching pins
        // opaque.
        Run("ui Filter", "type Cry");
        Assert.Equal(0.15f, Pin("Here").m_iconElement.color.a, 2);
        Assert.Equal(1f, Pin("Crypt").m_iconElement.color.a, 2);

        // Dragging the picker panel changes its saved right edge from 20 and writes the new value
        // to the settings file.
        Run("ui Pin icons", "drag 1500 600");
        Assert.NotEqual(20f, Plugin.MapPickerRight.Value);
        Assert.Contains("MapPickerRight = " + Plugin.MapPickerRight.Value, File.ReadAllText(Config.ConfigFilePath));
    }

    [Fact]
    public void PinDrawing_ColourLootedFilterLabelsHiddenAndMerged()
    {
        Minimap.PinData painted = Auto(PinCategory.Dungeon, "Crypt", -200, 0);
        // A style keyed by the pin's position paints it red at half opacity.
        PinStyles.Set(painted.m_pos, new PinStyles.Style { Colour = PinStyles.ToCode(Red), Alpha = 0.5f });
        // A looted chest icon draws white at half opacity without a style of its own.
        Session.Map.AddPin(new Vector3(-100, 0, -100), PinPlacer.LootedChestType(), "Looted", true, false);
        // Same-name pins 2 m apart draw as one pin with an "x 2" label, and only one of them stays
        // shown.
        Session.Map.AddPin(new Vector3(300, 0, 0), Minimap.PinType.Icon1, "Twice", true, false);
        Session.Map.AddPin(new Vector3(302, 0, 0), Minimap.PinType.Icon1, "Twice", true, false);
        // A hand-placed pin with a mod icon type (100 + PinIcon) draws with that icon and a
        // colour.
        Session.Map.AddPin(new Vector3(0, 0, 100), (Minimap.PinType)(100 + (int)PinIcon.OreTin), "Tin", true, false);
        Session.Map.AddPin(new Vector3(0, 0, 900), Minimap.PinType.Icon1, "Far", true, false);
        // HiddenPins hides by name and HidePinsBeyond hides by distance, so Secret goes, and so
        // does Far at 900 m.
        Run("pin 0 -200 Secret", "map", "set HiddenPins Secret", "set HidePinsBeyond 800");
        // Here world 0,0 sits at screen 960,540 with 0.44 px a metre: Tin, 100 m along z, lands 44
        // px along y at 584, and Crypt, 200 m west, lands 88 px left at 872.
        Assert.Contains("Tin | OreTin | at 0,100 | shown at 960,584 | #C4CCD2 alpha 1.00", Seen);
        Assert.Contains("Far | Icon1 | at 0,900 | hidden", Seen);
        Assert.Contains("Crypt | DungeonStairs | at -200,0 | shown at 872,540 | #FF0000 alpha 0.50", Seen);
        Assert.Contains("Looted | UtilChestOpen | at -100,-100 | shown at 916,496 | #FFFFFF alpha 0.50", Seen);
        Assert.Contains("Secret | Icon0 | at 0,-200 | hidden", Seen);
        Assert.Contains("label \"Twice x 2\"", Seen);
        Assert.Single(Session.View(), l => l.StartsWith("pin: Twice") && l.Contains("| shown"));
        // Eight notches out take the view past the label threshold, so no label is drawn.
        Run("at 0 0", "wheel -8");
        Assert.DoesNotContain("label \"", Seen);
    }

    [Fact]
    public void Sharing_HoldsBackPerMode_AndRestoresSaveFlags()
    {
        Auto(PinCategory.Dungeon, "Crypt", -200, 0);
        Run("pin -100 0 Mine");
        // By default both the auto pin and the hand pin are shared.
        Assert.Contains("2 pins", Run("share"));
        Run("set PinSharing HandPlacedOnly");
        // HandPlacedOnly holds back auto pins.
        string hand = Run("share");
        Assert.Contains("Mine;", hand);
        Assert.DoesNotContain("Crypt;", hand);
        Run("set PinSharing Nothing");
        Assert.Contains("no pins", Run("share"));
        // Holding pins back touches their save flags; after each share both flags are set again.
        Assert.True(Pin("Crypt").m_save && Pin("Mine").m_save);
    }

    [Fact]
    public void Picked_RemovesAutoPinOfNonRespawningPlantOrItem()
    {
        Auto(PinCategory.Pickable, null, 30, 30, "Mushroom");
        Auto(PinCategory.Pickable, null, 60, 60, "Stone");
        Auto(PinCategory.Pickable, null, 90, 90, "Raspberries");
        // A picked plant that does not respawn loses its auto pin.
        Assert.Contains("pin at 30,30 removed - picked, and it does not respawn.", Run("pick Pickable_Mushroom 30 30"));
        // An item that is picked up loses its pin the same way.
        Assert.Contains("pin at 60,60 removed - picked up.", Run("pickup Pickable_Stone 60 60"));
        // A bush that regrows keeps its pin.
        Run("pick RaspberryBush 90 90");
        Assert.Null(Pin("Mushroom"));
        Assert.Null(Pin("Stone"));
        Assert.NotNull(Pin("Raspberries"));
        // One record remains, the raspberries'.
        Assert.Equal(1, PinRecord.Count);
    }

    [Fact]
    public void Bed_SpawnBedCarriesTheOneHomePin()
    {
        // Setting two beds as spawn leaves one Home pin, moved to the later bed, with a mod icon
        // and a Home record.
        Run("bed 50 60", "bed 70 80");
        Minimap.PinData home = Assert.Single(Session.Map.HostPins(), p => p.m_name == "Home");
        Assert.Equal(new Vector3(70, 0, 80), home.m_pos);
        Assert.Equal((Minimap.PinType)(100 + (int)PinIcon.UtilBaseBed), home.m_type);
        Assert.True(PinRecord.HasCategoryNear(PinCategory.Home, home.m_pos, 1f));
    }

    [Fact]
    public void BossDiscovery_PlacesAltarPin_SaysExists_AndLocationPinsGiveWay()
    {
        // A trader pin stands elsewhere, so the check below can confirm that location pins
        // appearing later do not double it.
        Auto(PinCategory.Trader, "Haldor", -600, -500);
        // Discovering Eikthyr from 0,0 puts the altar pin at the altar's position, 400,-300, and
        // announces it top left.
        Assert.Contains("message: TopLeft: Pin added: Eikthyr", Run("vegvisir Eikthyrnir Eikthyr 0 0"));
        Minimap.PinData altar = Pin("Eikthyr");
        Assert.Equal(new Vector3(400, 0, -300), altar.m_pos);
        Assert.Equal((Minimap.PinType)(100 + (int)PinIcon.BossEikthyr), altar.m_type);
        // The record key joins the category and the kind.
        Assert.Contains("BossAltar:Eikthyr", PinRecord.KeyOfIndexed(altar));
        // A second discovery adds nothing and says so in the centre.
        Assert.Contains("Center: Pin already exists", Run("vegvisir Eikthyrnir Eikthyr 0 0"));
        Assert.Single(Session.Map.HostPins(), p => p.m_name == "Eikthyr");
        // After 400 frames the game's own location pins have appeared; neither the altar position
        // nor the trader position carries a second pin, and one game Boss pin exists.
        Run("frames 400");
        Assert.Equal(1, Session.Map.HostPins().Count(p => p.m_pos == altar.m_pos));
        Assert.Equal(1, Session.Map.HostPins().Count(p => p.m_pos == new Vector3(-600, 0, -500)));
        Assert.Equal(1, Session.Map.HostPins().Count(p => p.m_type == Minimap.PinType.Boss));
    }

    [Fact]
    public void Tombstone_OwnRecoveryClearsDeathPin_AnothersDoesNot()
    {
        // Recovering another player's tombstone leaves the death pin; recovering the player's own
        // removes it.
        Run("die 10 10", "recover 10 10 other");
        Assert.Contains(Session.Map.HostPins(), p => p.m_type == Minimap.PinType.Death);
        Run("recover 10 10");
        Assert.DoesNotContain(Session.Map.HostPins(), p => p.m_type == Minimap.PinType.Death);
    }

    [Fact]
    public void Saving_QuitWritesRecords_SameWorldHasThem_AnotherDoesNot()
    {
        Run("vegvisir Eikthyrnir Eikthyr 0 0", "pin -100 0 Mine");
        // A style at the altar's position is saved with the records.
        PinStyles.Set(new Vector3(400, 0, -300), new PinStyles.Style { Colour = PinStyles.ToCode(Red), Alpha = 1f });
        // The deletion gives undo something to restore before quitting.
        Run("map", "at -100 0", "rightclick", "quit");
        // A new session on the same folder and world reads back records and styles, but starts
        // with empty undo.
        Session again = new Session(Dir);
        Assert.True(PinRecord.IsIndexedOurs(Pin("Eikthyr")));
        Assert.Equal(Red, PinStyles.ColourFor(PinStyles.For(Pin("Eikthyr").m_pos)));
        Assert.DoesNotContain("Restored", again.Run("map") + again.Run("key Z ctrl"));
        // A session for another world finds none of the first world's pins or records.
        new Session(Dir, "Other");
        Assert.Null(Pin("Eikthyr"));
        Assert.Equal(0, PinRecord.Count);
    }

    [Fact]
    public void BetterMapImport_TakesOverThisWorldsPinsOnce_UnlessBetterMapIsLoaded()
    {
        string uid = ZNet.instance.GetWorldUID().ToString();
        // Entries are world;type;x;z joined by |: one of this world's type 0, one of its type 3,
        // and one from world 1.
        string text = $"bettermap {uid};0;100;100|{uid};3;0;50|1;0;300;300";
        string first = Run(text, "spawn");
        // Only the type 0 entry becomes a mod pin; the type 3 one has no kind here and is only
        // counted.
        Assert.Contains("Better Map import: took over 1 pin(s); 1 of its pins have no kind here", first);
        // The taken-over pin gets a mod icon and a record, while the Camp keeps its game icon.
        Assert.Equal((Minimap.PinType)(100 + (int)PinIcon.OreGeneric), Pin("Copper Deposit").m_type);
        Assert.True(PinRecord.IsIndexedOurs(Pin("Copper Deposit")));
        Assert.Equal(Minimap.PinType.Icon3, Pin("Camp").m_type);
        // Running spawn again takes nothing over twice.
        Assert.Contains("took over 0 pin(s)", Run("spawn"));
        Assert.Equal(1, PinRecord.Count);

        // With Better Map itself loaded, the import never runs and leaves no records.
        Session loaded = new Session(Dir, betterMap: true);
        Assert.DoesNotContain("took over", loaded.Run(text) + loaded.Run("spawn"));
        Assert.Equal(0, PinRecord.Count);
    }

    [Fact]
    public void SetupMenu_HuginOpensItOnce_RowsSaveOnlyOnDone()
    {
        // Talking to Hugin opens setup after enough frames and marks it as seen in a file.
        Run("spawn", "talk", "frames 700");
        Assert.Contains("Panel: Hugin's map | Page 1 of 9", Seen);
        Assert.True(File.Exists(Path.Combine(Dir, "carturpins.setup.seen")));
        // The first row of page 2 switches Copper off on screen only; the setting stays on until
        // Done.
        Run("ui Next", "ui Row");
        Assert.Contains("Row: [ ] | #C87533 | 100% | Copper", Seen);
        Assert.True(Plugin.KindSwitch(PinCategory.Ore, "Copper").Value);
        for (int page = 2; page < 9; page++)
            Run("ui Next");
        Run("ui Done");
        Assert.DoesNotContain("setup", Seen);
        Assert.False(Plugin.KindSwitch(PinCategory.Ore, "Copper").Value);

        // Not now throws away the changes made in the menu.
        Run("map", "key P", "ui Next", "ui Row", "ui Not now");
        Assert.DoesNotContain("setup", Seen);
        Assert.False(Plugin.KindSwitch(PinCategory.Ore, "Copper").Value);
        // The settings button reopens the menu whatever the seen file says.
        Run("drawer OpenSetup Open setup menu");
        Assert.Contains("Panel: Hugin's map", Seen);
        // Under a disabled kind, ticking one subtype leaves the unticked ones off though their switches were on.
        Run("ui Not now", "set Ore Enabled false", "drawer OpenSetup Open setup menu", "ui Next", "ui Row#3");
        // Seven Next presses reach the last of nine pages.
        Run(Enumerable.Repeat("ui Next", 7).Append("ui Done").ToArray());
        // Ticking a subtype turns its kind back on.
        Assert.True(Plugin.SettingsFor(PinCategory.Ore).Enabled.Value && Plugin.KindSwitch(PinCategory.Ore, "Iron").Value);
        Assert.False(Plugin.KindSwitch(PinCategory.Ore, "Tin").Value);
        // A new session with the seen file present spawns no raven.
        new Session(Dir).Run("spawn");
        Assert.False(Raven.IsInstantiated());
    }

    [Fact]
    public void ApplyColours_RepaintsAutoPins_NewDefaultColours_IconChangeRepoints()
    {
        // With NewDefaultColours off, a new altar pin draws white.
        Run("set NewDefaultColours false", "vegvisir Eikthyrnir Eikthyr 0 0", "map");
        Assert.Contains("Eikthyr | BossEikthyr | at 400,-300 | shown at 960,540 | #FFFFFF", Seen);
        // Apply to existing pins repaints auto pins with their kind colours and reports how many
        // it changed.
        Run("key P", "ui Apply to existing pins");
        Assert.Contains("Updated 1 pin", Seen);
        Assert.Contains("Eikthyr | BossEikthyr | at 400,-300 | shown at 960,540 | #7FD0FF", Seen);
        Run("ui Not now");
        // With NewDefaultColours on, a new pin takes its kind colour as a style at once.
        Run("set NewDefaultColours true", "vegvisir GDKing The Elder 0 0");
        Assert.Equal(PinStyles.ToCode(KindColours.For(PinCategory.BossAltar, "The Elder").Value), PinStyles.For(Pin("The Elder").m_pos).Colour);
        // Changing a kind's icon setting changes the icon of its existing pins.
        Run("set Boss Icons Eikthyr BossModer");
        Assert.Equal((Minimap.PinType)(100 + (int)PinIcon.BossModer), Pin("Eikthyr").m_type);
    }

    [Fact]
    public void RecentColours_NewestFirst_KeptAcrossSessions()
    {
        // Two colours chosen from two rows are kept newest first, as hex without #, in a text
        // file.
        Run("map", "key P", "ui Next", "ui Colour", "ui Bar", "ui Close", "ui Colour#2", "ui Bar", "ui Close");
        string[] kept = File.ReadAllLines(Path.Combine(Dir, "carturpins_recent_colours.txt"));
        Assert.Equal(new[] { "777C80", "804B21" }, kept);
        // A new process: nothing remembered in memory, the file read again.
        ((System.Collections.Generic.List<Color>)ColourWheel.Recent).Clear();
        // Clearing the load flag makes the next use read the file again.
        typeof(ColourWheel).GetField("_recentLoaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        new Session(Dir).Run("map");
        Run("key P", "ui Next", "ui Colour");
        // The file's order comes back in the picker.
        Assert.Contains("#777C80 | #804B21", Seen);
    }
}
