// The shared start of every test: the plug-in loaded once (by the example's Session) with one
// config folder for the run, then a fresh world per test with every setting at its default.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using NormeNia.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NormeNia.Tests;

public abstract class Fixture
{
    protected static readonly string Dir = Path.Combine(Path.GetTempPath(), "normenia-tests-" + System.Environment.ProcessId);
    protected readonly Session S;

    protected Fixture()
    {
        // What one test saved (records, character, flag, recent colours, language files) must not leak into the next.
        if (Directory.Exists(Dir))
            foreach (string file in Directory.GetFiles(Dir).Where(f => !f.EndsWith(".cfg") && !f.EndsWith("_template.txt")))
                File.Delete(file);
        S = new Session(Dir);
        if (Localization.instance.GetSelectedLanguage() != "English")
            Localization.instance.SetLanguage("English");
        foreach (ConfigDefinition key in Config.Keys.ToList())
            Config[key].BoxedValue = Config[key].DefaultValue;
        // The plug-in's own in-process state, which a game keeps from one world to the next.
        PinHiding.Cycle = PinHiding.Shown.All;
        PinHiding.LabelsHidden = false;
        PinFilter.Text = "";
        ((List<Color>)ColourWheel.Recent).Clear();
    }

    protected static ConfigFile Config => Session.Plugin.Config;

    /// <summary>Runs commands, a line each, and returns all they printed.</summary>
    protected string Run(params string[] lines) => string.Concat(lines.Select(S.Run));

    /// <summary>What the player sees, a line each (see Session.View).</summary>
    protected static string Seen => string.Join("\n", Session.View());

    protected static Minimap.PinData Pin(string name) => Session.Map.HostPins().Find(p => p.m_name == name);

    /// <summary>An auto pin as the mod places one: on the map with its kind's icon, and in the record.</summary>
    protected static Minimap.PinData Auto(PinCategory category, string kind, float x, float z, string name = null)
    {
        Vector3 at = new Vector3(x, 0f, z);
        PinRecord.Add(category.ToString(), at, kind);
        return Session.Map.AddPin(at, PinPlacer.IconFor(category, kind, Plugin.SettingsFor(category)), name ?? kind, true, false);
    }
}
