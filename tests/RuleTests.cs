// The rules the jobs rest on, a group a class: clusters, the delete window and undo, sharing,
// zoom maths, settings text, record matching, Better Map parsing and colour codes.
using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using NormeNia.Example;
using TMPro;
using UnityEngine;
using Xunit;

namespace NormeNia.Tests;

/// <summary>A fresh world, with a way to put down auto pins (recorded by the mod and on the map).</summary>
public abstract class WorldRules : Fixture
{
    /// <summary>
    /// Shortcut to the current session's map.
    /// </summary>
    protected static Minimap Map => Session.Map;

    /// <summary>
    /// key is "Category:Kind" and must contain a colon. The kind becomes the pin's name, and the
    /// pin is both recorded and drawn, which makes it an auto pin.
    /// </summary>
    protected static Minimap.PinData Auto(float x, float z, string key = "Ore:Copper", Minimap.PinType type = Minimap.PinType.Icon2)
    {
        string[] part = key.Split(':');
        PinRecord.Add(part[0], new Vector3(x, 0f, z), part[1]);
        return Map.AddPin(new Vector3(x, 0f, z), type, part[1], true, false);
    }

    /// <summary>
    /// A hand pin is drawn but never recorded; a non-zero owner makes it another player's.
    /// </summary>
    protected static Minimap.PinData Hand(float x, float z, string name = "mine", long owner = 0L) =>
        Map.AddPin(new Vector3(x, 0f, z), Minimap.PinType.Icon0, name, true, false, owner);

    /// <summary>The most pins one marker stands for.</summary>
    protected static int Biggest => Map.HostPins().Max(Clusters.CountOf);

    /// <summary>
    /// Clustering hides a member by deactivating its UI element, so this flag tells drawn pins from
    /// hidden ones.
    /// </summary>
    protected static bool Shown(Minimap.PinData pin) => pin.m_uiElement.gameObject.activeSelf;
}

/// <summary>
/// Cluster rules on the open map, checked one Host.Frame at a time.
/// </summary>
public class ClusterRuleTests : WorldRules
{
    [Fact]
    public void ThreeAutoPinsInRangeCluster_TwoWithAHandPinDoNot_ZoomingInSplits()
    {
        Run("map");
        // Two auto pins and a hand pin of the same type, all in range: hand pins never count, so
        // no cluster forms.
        Minimap.PinData[] auto = { Auto(100, 100), Auto(110, 100) };
        Hand(110, 110).m_type = Minimap.PinType.Icon2;
        Host.Frame();
        Assert.Equal(1, Biggest);

        // A third auto pin completes the three.
        auto = auto.Append(Auto(100, 110)).ToArray();
        // The game shows every pin again each frame; the members stay hidden after the frame that grouped them.
        Run("frames 2");
        Assert.Equal(3, Biggest);
        // One pin stays drawn as the marker and stands for all three.
        Assert.Single(auto, Shown);
        Assert.Equal(3, Clusters.CountOf(auto.Single(Shown)));

        // At zoom 0.01, pins 10 m apart are out of range again, so the group splits and all three
        // show.
        Map.LargeZoom = 0.01f;
        Host.Frame();
        Assert.Equal(1, Biggest);
        Assert.All(auto, pin => Assert.True(Shown(pin)));
    }

    [Fact]
    public void MergedRepeatsCountOnTheBadgeButNotTowardsThree()
    {
        // Same-name pins 3 m apart draw as one; with the far one the kind has three pins, two in range.
        Run("map");
        // The pins at 100 and 103 merge into one drawn pin and 120 is in range, but that is only
        // two drawn pins in range; 1000 is far off.
        Auto(100, 100);
        Auto(103, 100);
        Auto(120, 100);
        Auto(1000, 1000);
        Host.Frame();
        Assert.Equal(1, Biggest);
        // A third drawn pin in range makes a cluster, and its count includes the merged twin:
        // four.
        Auto(100, 120);
        Host.Frame();
        Assert.Equal(4, Biggest);
    }

    [Fact]
    public void ZoomLevelHoldsUntilTwoThirdsOfAnOctaveAway()
    {
        Run("map");
        // Metres one icon covers per unit of LargeZoom, so LargeZoom = 2^octaves / perZoom makes
        // an icon cover 2^octaves metres.
        float perZoom = Crowding.IconMetres(Map) / Map.LargeZoom;
        // log2 of the metres an icon covers; 12 m apart is in range at level 4 (17.6 m), not at 3 (8.8 m).
        int BiggestAt(float octaves)
        {
            Map.LargeZoom = Mathf.Pow(2f, octaves) / perZoom;
            Host.Frame();
            return Biggest;
        }
        // Three pins 12 m apart, set on a right angle.
        Auto(20, 20);
        Auto(32, 20);
        Auto(20, 32);
        // Starting far out sets a high level, so the walk below comes down from above.
        BiggestAt(9f);
        // 3.6 lies nearest level 4, where 12 m is in range.
        Assert.Equal(3, BiggestAt(3.6f));
        // 3.4 is 0.6 octave from level 4, inside two thirds, so level 4 holds.
        Assert.Equal(3, BiggestAt(3.4f));
        // 3.25 is 0.75 away, so level 3 takes over and the group splits.
        Assert.Equal(1, BiggestAt(3.25f));
        // Back at 3.6, only 0.6 from level 3, the lower level holds and the pins stay apart.
        Assert.Equal(1, BiggestAt(3.6f));
    }

    /// <summary>
    /// Four pins of different types 10 m apart. Without mixing no two share a type, so none groups;
    /// with mixing, ore, camp and spawner group while the boss altar stays alone.
    /// </summary>
    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, 3)]
    public void MixedClustersGroupByTierInsteadOfType(bool mixed, int biggest)
    {
        Run("set MixedCategoryClusters " + mixed, "map");
        Auto(0, 0, "Ore:Copper", Minimap.PinType.Icon0);
        Auto(10, 0, "Camp:Fuling Village", Minimap.PinType.Icon1);
        Auto(0, 10, "Spawner:Greydwarf Nest", Minimap.PinType.Icon3);
        Minimap.PinData altar = Auto(10, 10, "BossAltar:Eikthyr", Minimap.PinType.Icon0);
        Host.Frame();
        Assert.Equal(biggest, Biggest);
        Assert.Equal(1, Clusters.CountOf(altar));
        // Only the mixed grouping yields a marker that IsMixed accepts.
        Assert.Equal(mixed, Map.HostPins().Any(Clusters.IsMixed));
    }

    [Fact]
    public void InspectorOpensWithoutASearchBoxOnAMapWithoutANameInput()
    {
        Run("map");
        Auto(100, 100);
        Auto(110, 100);
        Auto(100, 110);
        Host.Frame();
        TMP_InputField input = Map.m_nameInput;
        // With the name input taken away, the inspector still opens and lists all three rows; the
        // field is put back right after the call.
        Map.m_nameInput = null;
        ClusterInspector.Open(Map, Map.HostPins().Single(p => Clusters.CountOf(p) == 3));
        Map.m_nameInput = input;
        Assert.Equal(3, Session.View().Count(l => l.Contains("Row: Copper | Ore")));
    }
}

public class DeleteRuleTests : WorldRules
{
    private static bool OnMap(Minimap.PinData pin) => Map.HostPins().Contains(pin);

    /// <summary>
    /// Each row gives the mode, whether the pin is an auto pin, and whether the first right-click
    /// only asks: AutoPinsOnly asks only for auto pins, All for every pin, and Off never.
    /// </summary>
    [Theory]
    [InlineData("AutoPinsOnly", true, true)]
    [InlineData("AutoPinsOnly", false, false)]
    [InlineData("All", false, true)]
    [InlineData("Off", true, false)]
    public void ConfirmDeleteAsksForASecondClick(string mode, bool auto, bool asks)
    {
        Run("set ConfirmDelete " + mode, "map");
        Minimap.PinData pin = auto ? Auto(100, 100) : Hand(100, 100);
        string said = Run("at 100 100", "rightclick");
        Assert.Equal(asks, OnMap(pin));
        Assert.Equal(asks, said.Contains("Right-click again to delete"));
        // Whatever the mode, the second right-click on the same pin deletes it.
        Run("rightclick");
        Assert.False(OnMap(pin));
    }

    [Fact]
    public void SecondClickMustHitTheSamePinWithinTwoSeconds()
    {
        Run("map");
        Minimap.PinData a = Auto(100, 100), b = Auto(300, 100), c = Auto(100, 300);
        // A right-click takes 33 frames of 1/60 s: these clicks come 1.88 s and 2.22 s apart.
        Run("at 100 100", "rightclick", "frames 80", "rightclick");
        Assert.False(OnMap(a));
        // 33 + 100 = 133 frames, 2.22 s, is too late, so the second click only asks again.
        Run("at 300 100", "rightclick", "frames 100", "rightclick");
        Assert.True(OnMap(b));
        // Each click on a different pin starts the count over, so alternating deletes neither pin.
        Run("at 100 300", "rightclick", "at 300 100", "rightclick", "at 100 300", "rightclick");
        Assert.True(OnMap(b) && OnMap(c));
        // The last ask was for c, so this click deletes it.
        Run("rightclick");
        Assert.False(OnMap(c));
    }

    [Fact]
    public void UndoRestoresTheLastTenNewestFirst()
    {
        Run("set ConfirmDelete Off", "map");
        // Eleven named hand pins in a row, 100 m apart.
        for (int i = 0; i < 11; i++)
            Hand(-500 + 100 * i, -200, "p" + i);
        for (int i = 0; i < 11; i++)
            Run($"at {-500 + 100 * i} -200", "rightclick");
        // Lists the p pins still on the map in list order, so restored pins show in the order they
        // came back.
        string Left() => string.Join(",", Map.HostPins().Where(p => p.m_name?.StartsWith("p") == true).Select(p => p.m_name));
        Assert.Equal("", Left());
        Run("key z ctrl");
        Assert.Equal("p10", Left());
        // Ten more undos bring back p9 down to p1; p0, the eleventh back, is beyond what undo
        // keeps.
        for (int i = 0; i < 10; i++)
            Run("key z ctrl");
        Assert.Equal("p10,p9,p8,p7,p6,p5,p4,p3,p2,p1", Left());
    }
}

public class SharingRuleTests : WorldRules
{
    [Fact]
    public void NothingStillCarriesAnotherPlayersPinAndLeavesAnUnsavedPinUnsaved()
    {
        // Another player's pin (owner 5) is shared even under Nothing, and a pin whose save flag
        // is already off stays out.
        Run("set PinSharing Nothing");
        Minimap.PinData theirs = Hand(300, 100, "theirs", 5L), passing = Hand(400, 100, "passing");
        passing.m_save = false;
        // Calls the game's share method directly, as a send would.
        string shared = Encoding.UTF8.GetString(Map.GetSharedMapData());
        Assert.Contains("theirs;", shared);
        Assert.DoesNotContain("passing;", shared);
        // Both flags end as they started: on for theirs, off for passing.
        Assert.True(theirs.m_save);
        Assert.False(passing.m_save);
    }

    [Fact]
    public void SaveFlagsComeBackWhenTheGameThrows()
    {
        Run("set PinSharing Nothing");
        Minimap.PinData[] pins = { Auto(100, 100), Hand(200, 100) };
        // A null in the pin list makes the game's share throw part way through.
        Map.HostPins().Add(null);
        Assert.Throws<NullReferenceException>(() => Map.GetSharedMapData());
        // Taking the null out again keeps it from reaching later frames.
        Map.HostPins().Remove(null);
        // The held-back flags are restored even though the call failed.
        Assert.All(pins, pin => Assert.True(pin.m_save));
    }
}

public class ZoomRuleTests
{
    [Fact]
    public void ZoomAtLogPercentSpansTheRangeAndClamps()
    {
        // Percents map onto a log scale: 50 % of 0.01..1 is the geometric middle, √(0.01 × 1) =
        // 0.1, and percents outside 0 to 100 clamp to the ends.
        Assert.Equal(0.01f, ZoomMath.ZoomAtLogPercent(0f, 0.01f, 1f), 5);
        Assert.Equal(0.1f, ZoomMath.ZoomAtLogPercent(50f, 0.01f, 1f), 5);
        Assert.Equal(1f, ZoomMath.ZoomAtLogPercent(100f, 0.01f, 1f), 5);
        Assert.Equal(1f, ZoomMath.ZoomAtLogPercent(150f, 0.01f, 1f), 5);
        Assert.Equal(0.01f, ZoomMath.ZoomAtLogPercent(-20f, 0.01f, 1f), 5);
    }

    [Fact]
    public void StepEasesOnTheLogScaleAndSnapsTheLastTenthOfAPercent()
    {
        // Tau takes the duration as 150, while Step's time step is 0.15 for the same whole
        // duration.
        float tau = ZoomMath.Tau(150f);
        // After the whole duration 95 % of the way is covered, on the log scale.
        Assert.Equal(0.95f, Mathf.Log(ZoomMath.Step(0.1f, 0.4f, 0.15f, tau) / 0.1f) / Mathf.Log(4f), 2);
        // Going the other way covers the same 95 %, so 5 % of the log distance from 0.1 remains.
        Assert.Equal(0.05f, Mathf.Log(ZoomMath.Step(0.4f, 0.1f, 0.15f, tau) / 0.1f) / Mathf.Log(4f), 2);
        // 0.19985 is 0.075 % short of 0.2, inside the last tenth of a percent, so it snaps; 0.1997
        // is 0.15 % short and only moves.
        Assert.Equal(0.2f, ZoomMath.Step(0.19985f, 0.2f, 0.001f, tau));
        Assert.NotEqual(0.2f, ZoomMath.Step(0.1997f, 0.2f, 0.001f, tau));
        // A zero tau jumps straight to the target.
        Assert.Equal(0.4f, ZoomMath.Step(0.1f, 0.4f, 0.001f, 0f));
    }

    [Fact]
    public void CentreForAndWorldUnderAreInverse()
    {
        // The image's right edge lies half the view's width (zoom x aspect x map size) right of the centre.
        ZoomMath.WorldUnder(10f, 20f, 1f, 0.5f, 2f, 0.1f, 1000f, out float x, out float z);
        Assert.Equal((110f, 20f), (x, z));
        // CentreFor places world 1000,-2000 under screen point 0.8,0.3, and WorldUnder gives that
        // point back.
        ZoomMath.CentreFor(1000f, -2000f, 0.8f, 0.3f, 16f / 9f, 0.05f, 24576f, out float cx, out float cz);
        ZoomMath.WorldUnder(cx, cz, 0.8f, 0.3f, 16f / 9f, 0.05f, 24576f, out x, out z);
        Assert.Equal(1000f, x, 2);
        Assert.Equal(-2000f, z, 2);
    }

    [Fact]
    public void ClampsHoldTheViewInsideTheWorld()
    {
        // ClampPoint keeps a point inside radius 5000 and pulls one outside back along its line:
        // 6000,8000 is 10000 out and is halved to 3000,4000.
        ZoomMath.ClampPoint(3000f, 4000f, 5000f, out float x, out float z);
        Assert.Equal((3000f, 4000f), (x, z));
        ZoomMath.ClampPoint(6000f, 8000f, 5000f, out x, out z);
        Assert.Equal((3000f, 4000f), (x, z));
        // ClampToWorld shrinks the allowed radius by the view size: 6000 − 1000 leaves 5000, which
        // gives the same point.
        ZoomMath.ClampToWorld(6000f, 8000f, 1000f, 6000f, out x, out z);
        Assert.Equal((3000f, 4000f), (x, z));
        // A view wider than the world stays on its middle.
        ZoomMath.ClampToWorld(6000f, 8000f, 7000f, 6000f, out x, out z);
        Assert.Equal((0f, 0f), (x, z));
    }
}

public class SmoothZoomRuleTests : WorldRules
{
    /// <summary>
    /// A notch that ends near the threshold is carried just past it: 1.3 / 1.2 ≈ 1.08 becomes
    /// 0.985, and 0.75 × 1.2 = 0.9 becomes 1.015. From 2 the plain step 2 / 1.2 stays, and at 100 %
    /// the threshold is the zoom limit, so 0.9 stays.
    /// </summary>
    [Theory]
    [InlineData(60, 1.3f, 1, 0.985f)]
    [InlineData(60, 0.75f, -1, 1.015f)]
    [InlineData(60, 2f, 1, 2f / 1.2f)]
    [InlineData(100, 0.75f, -1, 0.9f)]
    public void WheelStopsJustPastTheLabelThreshold(int hideFrom, float from, int notches, float to)
    {
        Run("set HideLabelsFromZoom " + hideFrom, "map", "at 0 0");
        // The threshold zoom is the HideLabelsFromZoom percent, on the log scale between the map's
        // zoom limits.
        float threshold = ZoomMath.ZoomAtLogPercent(hideFrom, Map.m_minZoom, Map.m_maxZoom);
        Map.LargeZoom = from * threshold;
        Run("wheel " + notches);
        Assert.InRange(Map.LargeZoom / threshold, to - 0.003f, to + 0.003f);
    }
}

public class SettingsTextRuleTests : WorldRules
{
    /// <summary>
    /// Looks up a bound entry of the plug-in's settings by section and key.
    /// </summary>
    private static ConfigEntryBase Entry(string section, string key) => Config[new ConfigDefinition(section, key)];

    /// <summary>
    /// Returns the last ConfigurationManagerAttributes among the tags, or null when none is
    /// attached.
    /// </summary>
    private static ConfigurationManagerAttributes Tag(ConfigEntryBase entry) =>
        entry.Description.Tags.OfType<ConfigurationManagerAttributes>().LastOrDefault();

    [Fact]
    public void LanguageFileRelabelsGeneralPagesAndFallsBackToEnglish()
    {
        // Among these lines, the plain text for MergeRepeatedPins is empty and Enabled is given a
        // name.
        File.WriteAllLines(Path.Combine(Dir, "carturpins_names_rulelang.txt"), new[]
        {
            "cfg.ClusterPins.name=Gruppen", "cfg.ClusterPins.desc=Lang.", "cfg.MergeRepeatedPins.plain=", "cfg.OpenSetup.name=Knopf",
            "cfg.Enabled.name=An", "cat.03 Clusters=Haufen", "val.ClusterClickAction.Zoom=Nah"
        });
        Run("language RuleLang");
        ConfigEntryBase pins = Entry("03 Clusters", "ClusterPins");
        // The description becomes the English plain sentence, an empty line, then the file's
        // description.
        Assert.Equal(ConfigPlain.English["ClusterPins"] + "\n\nLang.", pins.Description.Description);
        // The display name and the page label come from the cfg.*.name and cat.* lines.
        Assert.Equal(("Gruppen", "Haufen"), (Tag(pins).DispName, Tag(pins).Category));
        // An empty plain value falls back to the English sentence.
        Assert.StartsWith(ConfigPlain.English["MergeRepeatedPins"] + "\n\n", Entry("01 General", "MergeRepeatedPins").Description.Description);
        // Enabled stands on every category page, so a page of its own cannot take a label.
        Assert.Null(Tag(Entry("10 Ore", "Enabled"))?.DispName);
        // A translated value label brings a custom drawer, and a setting without one,
        // ConfirmDelete, gets none.
        Assert.NotNull(Tag(Entry("03 Clusters", "ClusterClickAction")).CustomDrawer);
        Assert.Null(Tag(Entry("01 General", "ConfirmDelete"))?.CustomDrawer);
        // OpenSetup takes a translated name and keeps its drawer in every language.
        ConfigEntryBase button = Entry("01 General", "OpenSetup");
        Assert.Equal("Knopf", Tag(button).DispName);
        Assert.NotNull(Tag(button).CustomDrawer);

        // A language without a file gives the author's own text back.
        Run("language Nowhere");
        Assert.Null(Tag(pins)?.DispName);
        Assert.Null(Tag(button).DispName);
        Assert.NotNull(Tag(button).CustomDrawer);
        Assert.Null(Tag(Entry("03 Clusters", "ClusterClickAction"))?.CustomDrawer);
        Assert.StartsWith(ConfigPlain.English["ClusterPins"] + "\n\n", pins.Description.Description);
        Assert.DoesNotContain("Lang.", pins.Description.Description);

        // A flag set through TagOf after an Apply outlives the next Apply of a setting with no sentence to translate.
        ConfigEntryBase unsaid = new ConfigFile(Path.Combine(Dir, "own.cfg"), new BepInEx.BepInPlugin("own", "Own", "1")).Bind("01 General", "Unsaid", 1, new ConfigDescription("Mine."));
        ConfigText.Apply(unsaid.ConfigFile, "English");
        ConfigText.TagOf(unsaid).ReadOnly = true;
        ConfigText.Apply(unsaid.ConfigFile, "English");
        // The ReadOnly flag survives, and the description stays as bound.
        Assert.True(Tag(unsaid)?.ReadOnly);
        Assert.Equal("Mine.", unsaid.Description.Description);
    }

    [Fact]
    public void SayReadsKeyValueLinesAndFallsBackToEnglish()
    {
        // Only two lines count: the trimmed row_ore pair, and desc_empty with an empty value.
        // Comments, an empty key and a line without = are skipped.
        File.WriteAllLines(Path.Combine(Dir, "carturpins_names_sayish.txt"), new[]
        {
            "# a note", " row_ore = Erz ", "#row_ore=Kommentar", "desc_empty=", "=orphan", "no equals"
        });
        // A missing file gives null, not an empty table.
        Assert.Null(Translations.LoadOverrides("Nowhere"));
        Assert.Equal(2, Translations.LoadOverrides("Sayish").Count);
        Localization.instance.SetLanguage("Sayish");
        Assert.Equal("Erz", Translations.Say("row_ore", "Ore"));
        // An empty value falls back to the given English text, as does an absent key.
        Assert.Equal("Empty", Translations.Say("desc_empty", "Empty"));
        Assert.Equal("Missing", Translations.Say("absent", "Missing"));
    }

    [Fact]
    public void PlainSentenceTakesTheKeyBeforeThePage()
    {
        // For(page, key) uses the page sentence ("@" + page) for a key without one of its own, a
        // key with its own sentence (Enabled) wins, and when neither exists the result is null.
        Assert.Equal(ConfigPlain.English["@Ore Types"], ConfigPlain.For("Ore Types", "Copper"));
        Assert.Equal(ConfigPlain.English["Enabled"], ConfigPlain.For("Ore Types", "Enabled"));
        Assert.Null(ConfigPlain.For("Nowhere", "Nothing"));
    }
}

public class RecordRuleTests : WorldRules
{
    /// <summary>
    /// Each row gives the recorded kind, the asked kind, the offset along x and whether the pin
    /// goes: 5 m is inside the radius and 5.01 is not, an empty recorded kind or a null asked kind
    /// matches any kind, and different kinds never match.
    /// </summary>
    [Theory]
    [InlineData("Copper", "Copper", 5f, true)]
    [InlineData("Copper", "Copper", 5.01f, false)]
    [InlineData("", "Copper", 0f, true)]
    [InlineData("Copper", null, 0f, true)]
    [InlineData("Copper", "Tin", 0f, false)]
    public void ForgetMatchesWithinTheRadiusAndAKindLeftOpenOnEitherSide(string recorded, string asked, float off, bool gone)
    {
        // The record stands 40 m up: the radius is measured across the ground.
        Vector3 at = new Vector3(100f, 40f, 100f);
        PinRecord.Add("Ore", at, recorded);
        Minimap.PinData pin = Map.AddPin(at, Minimap.PinType.Icon2, "Copper", true, false);
        // Forget reports whether it removed anything, and takes the map pin and its index entry
        // along with the record.
        Assert.Equal(gone, PinRecord.Forget(PinCategory.Ore, new Vector3(100f + off, 0f, 100f), 5f, asked));
        Assert.Equal(!gone, Map.HostPins().Contains(pin));
        Assert.Equal(!gone, PinRecord.IsIndexedOurs(pin));
    }

    [Fact]
    public void HasCategoryNearFindsOnlyThatCategoryWithinTheRadius()
    {
        PinRecord.Add("Ore", Vector3.zero, "Copper");
        // √2 ≈ 1.41 m away is within 2 m.
        Assert.True(PinRecord.HasCategoryNear(PinCategory.Ore, new Vector3(1f, 0f, 1f), 2f));
        // A different category at the same spot is not found.
        Assert.False(PinRecord.HasCategoryNear(PinCategory.Dungeon, Vector3.zero, 2f));
    }
}

public class BetterMapRuleTests : WorldRules
{
    [Fact]
    public void ImportTakesKnownKindsOfThisWorldOnceAndCountsTheRest()
    {
        string w = ZNet.instance.GetWorldUID().ToString();
        string[] names = { "Leviathan", "Copper Deposit", "Rock", "Camp", "Treasure", "Boss", "Raspberries", "Raspberries", "Raspberries", "Crypt" };
        Minimap.PinData[] pins = names.Select((name, i) => Map.AddPin(new Vector3(100f * i, 0f, 100f), Minimap.PinType.Icon3, name, true, false)).ToArray();
        // Each entry is world;type;x;z, one per pin from x 0 to 900. The tail adds a world id with
        // a 1 in front, an entry with five fields, a non-numeric type, one at 1000 with no pin
        // there, and a bare word.
        Session.Me.m_customData["BetterMap.pinned"] = $"{w};0;0;100|{w};0;100;100|{w};0;200;100|{w};3;300;100|{w};8;400;100|{w};9;500;100"
            + $"|1{w};1;600;100|{w};1;700;100;0|{w};one;800;100|{w};2;900;100|{w};1;1000;100|bad";
        // Our own dungeon pin stands by the last: that one counts as taken over already.
        PinRecord.Add("Dungeon", new Vector3(900f, 0f, 101f), "Crypt");
        int before = PinRecord.Count;
        Assert.Contains("took over 3 pin(s); 3 of its pins", Run("spawn"));
        // Leviathan, Copper Deposit and Boss are taken over, each recorded under a category with
        // an empty kind.
        Assert.Equal(new[] { "Leviathan:", "Ore:", null, null, null, "BossAltar:", null, null, null, null }, pins.Select(PinRecord.KeyOfIndexed));
        // Pins left alone keep their game icon, and taken ones get a mod icon.
        Assert.All(pins.Skip(6), pin => Assert.Equal(Minimap.PinType.Icon3, pin.m_type));
        Assert.NotEqual(Minimap.PinType.Icon3, pins[0].m_type);
        // A second run takes nothing more but still counts the three without a kind.
        Assert.Contains("took over 0 pin(s); 3 of its pins", Run("spawn"));
        // Exactly three records were added over both runs.
        Assert.Equal(before + 3, PinRecord.Count);
    }
}

public class ColourCodeRuleTests
{
    [Fact]
    public void CodesRoundTripAndNeverPackToZero()
    {
        // Red fills the top byte, so the code is negative.
        Color colour = new Color(1f, 0.5f, 0f, 0.25f);
        int code = PinStyles.ToCode(colour);
        Assert.True(code < 0);
        Color back = PinStyles.FromCode(code);
        Assert.Equal((1f, 0.5f, 0f, 0.25f), (back.r, MathF.Round(back.g, 2), back.b, MathF.Round(back.a, 2)));
        Assert.Equal(code, PinStyles.ToCode(back));
        // Even an all-zero colour packs to a non-zero code, which keeps 0 free to mean a style
        // with no colour, as the next test relies on.
        Assert.NotEqual(0, PinStyles.ToCode(new Color(0f, 0f, 0f, 0f)));
    }

    [Fact]
    public void StyleWithoutColourFadesWhiteOrChangesNothing()
    {
        // With no colour and alpha 1 there is nothing to change, so the result is null. A lower
        // alpha turns the pin white, faded to that alpha, and a given colour takes the style's
        // alpha in place of its own.
        Assert.Null(PinStyles.ColourFor(new PinStyles.Style { Alpha = 1f }));
        Assert.Equal(new Color(1f, 1f, 1f, 0.5f), PinStyles.ColourFor(new PinStyles.Style { Alpha = 0.5f }));
        Assert.Equal(new Color(1f, 0f, 0f, 0.5f), PinStyles.ColourFor(new PinStyles.Style { Colour = PinStyles.ToCode(new Color(1f, 0f, 0f, 1f)), Alpha = 0.5f }));
    }
}

public class KindColourRuleTests : WorldRules
{
    [Fact]
    public void KindColourAndOpacityFallBacks()
    {
        // Kind colour text may carry spaces and a #.
        Plugin.KindColourEntry("Copper").Value = " #ff0000 ";
        Plugin.KindColourEntry("Ore").Value = "00ff00";
        Plugin.KindOpacityEntry("Copper").Value = 5;
        Assert.Equal(new Color(1f, 0f, 0f, 1f), KindColours.For(PinCategory.Ore, "Copper"));
        // A null kind takes the category's colour.
        Assert.Equal(new Color(0f, 1f, 0f, 1f), KindColours.For(PinCategory.Ore, null));
        // An unknown kind gets no colour, not even the category's.
        Assert.Null(KindColours.For(PinCategory.Ore, "Nonesuch"));
        // An opacity of 5 comes back as 0.1, and a kind with no entry gets 1.
        Assert.Equal(0.1f, KindColours.OpacityFor(PinCategory.Ore, "Copper"));
        Assert.Equal(1f, KindColours.OpacityFor(PinCategory.Ore, "Nonesuch"));
        // Text that is not hex gives no colour.
        Plugin.KindColourEntry("Copper").Value = "zz";
        Assert.Null(KindColours.For(PinCategory.Ore, "Copper"));
    }
}
