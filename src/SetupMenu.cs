/*
 * Shows a paged setup window where the player chooses which map pins get placed, with each pin's
 * icon, colour and fade, and how pins are shared at the cartography table. A spawn patch queues a
 * raven text while no flag file exists. Once that text is marked seen, a coroutine waits for the
 * dialogue to close and calls Open. Open writes the flag, builds Page lists of Item rows from the
 * configuration, builds a screen-space canvas and shows page 0. Every edit stays on the Item
 * objects and the static _sharing and _newColours fields until Done, when Save writes back only
 * what differs from the values captured at build time. Close destroys the canvas and clears the
 * static row lookups, and the input and cursor patches check IsOpen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NormeNia
{
    // The first welcome from Hugin: two lines, then his dialogue ends and this window
    // opens on top of it. Everything it sets still lives in the configuration.
    internal static class SetupMenu
    {
        /// <summary>
        /// Tutorial key passed to the raven text. The SetSeenTutorial patch compares against it to
        /// tell this greeting apart from every other tutorial.
        /// </summary>
        private const string Key = "carturpins_setup";
        /// <summary>
        /// Raven topic for the greeting. It is also reused as the object name of the welcome page's
        /// intro label.
        /// </summary>
        private const string Topic = "Hugin";
        private const string Text =
            "Wanderer, the Allfather bid me watch over your map. As you roam, I will mark what you discover: " +
            "ore veins, burial chambers, camps, and the altars of the Forsaken.\n\n" +
            "Tell me what is worth remembering, and I will leave the rest to the mist!";
        /// <summary>
        /// Italic intro text shown at the top of the welcome page.
        /// </summary>
        private const string Welcome =
            "The Allfather's ravens forget nothing, and now your map need not either.\n\n" +
            "Here is your chance to choose what I mark for you as you wander.";
        /// <summary>
        /// Shown twice: under the share choices on the welcome page, and as the footer on the last
        /// page.
        /// </summary>
        private const string MoreSettings =
            "Everything in this menu can be changed again: press P on the large map, or use the first button in the mod settings " +
            "(F1 with Configuration Manager). The rest of the mod's settings are there too.";

        // The kinds it offers, grouped the way the menu groups them: one switch per
        // subtype kind, so a subtype the player does not want never gets a pin.
        private static readonly PinCategory[] KindCategories =
        {
            PinCategory.Ore, PinCategory.Dungeon, PinCategory.Camp, PinCategory.BossAltar,
            PinCategory.Miniboss, PinCategory.Landmark, PinCategory.Spawner, PinCategory.Trader
        };
        /// <summary>
        /// Pickable groups in the order they are listed on the pickable page and in Entries. Each
        /// group's colour key is its enum name.
        /// </summary>
        private static readonly PickableGroup[] PickGroups =
        {
            PickableGroup.HighValue, PickableGroup.Berries, PickableGroup.Crops,
            PickableGroup.Junk, PickableGroup.Other
        };

        /// <summary>
        /// Categories that get a single on/off row each, with no subtypes. They fill the
        /// "Everything else" page, followed by the Traders subtypes.
        /// </summary>
        private static readonly PinCategory[] RowCategories =
        {
            PinCategory.Chest, PinCategory.Beehive, PinCategory.Runestone, PinCategory.LoreStone,
            PinCategory.Leviathan, PinCategory.Wisp, PinCategory.Prop, PinCategory.Home, PinCategory.Portal
        };

        /// <summary>
        /// Only the file's existence matters. The spawn patch skips the greeting while it exists,
        /// and Open creates it.
        /// </summary>
        private static readonly string Flag =
            Path.Combine(BepInEx.Paths.ConfigPath, "carturpins.setup.seen");

        /// <summary>
        /// Root of the whole canvas. IsOpen is just a non-null check on it, so Close must null it.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// Container for the current page's content. ShowPage destroys its children and rebuilds
        /// them on every page change.
        /// </summary>
        private static RectTransform _grid;
        private static TextMeshProUGUI _title;
        private static TextMeshProUGUI _pageNo;
        private static TextMeshProUGUI _next;
        private static TextMeshProUGUI _footer;
        /// <summary>
        /// The Back button object, hidden on the first page.
        /// </summary>
        private static GameObject _backButton;
        /// <summary>
        /// Rebuilt from the configuration on every Open, so edits abandoned with "Not now" or
        /// Escape never carry over to the next opening.
        /// </summary>
        private static List<Page> _pages;
        /// <summary>
        /// Index into _pages of the page on screen. SetAll, Undo and the Next and Back buttons all
        /// read it.
        /// </summary>
        private static int _page;

        /// <summary>
        /// Main panel that pickers are parented to, so a picker draws over the grid inside the same
        /// panel.
        /// </summary>
        private static RectTransform _panel;
        /// <summary>
        /// Shared tooltip box. UpdateTip shows, moves or hides it every frame. Close nulls it,
        /// which makes UpdateTip return early.
        /// </summary>
        private static RectTransform _tip;
        private static TextMeshProUGUI _tipText;

        /// <summary>
        /// Tooltip width, also reused as the width of the pin-colour column on the welcome page.
        /// </summary>
        private const float TipWidth = 340f;
        /// <summary>
        /// The one open icon picker or colour picker, if any. Escape closes this before it closes
        /// the menu, and tooltips stay hidden while it is set.
        /// </summary>
        private static GameObject _picker;
        /// <summary>
        /// Working copies of the sharing and new-colour settings. BuildPages loads them and only
        /// Save writes them back.
        /// </summary>
        private static Plugin.PinSharingMode _sharing;
        private static bool _newColours;

        /// <summary>
        /// Menu palette: a mostly opaque dark panel, warm text and bronze accents.
        /// </summary>
        private static readonly Color Panel = new Color(0.04f, 0.035f, 0.030f, 0.92f);
        private static readonly Color Warm = new Color(0.95f, 0.92f, 0.82f, 1f);
        private static readonly Color Bronze = new Color(0.78f, 0.58f, 0.32f, 1f);
        private static readonly Color ButtonBack = new Color(0.18f, 0.14f, 0.10f, 0.95f);
        private static readonly Color ButtonHover = new Color(0.36f, 0.26f, 0.15f, 1f);
        /// <summary>
        /// Row backgrounds that HoverFx fades between. Both are faint, so the hover reads as a tint
        /// rather than a fill.
        /// </summary>
        private static readonly Color RowRest = new Color(1f, 1f, 1f, 0.03f);
        private static readonly Color RowHover = new Color(1f, 0.85f, 0.60f, 0.14f);

        // Each row's rectangle, so hovering one shows its name, description and settings.
        private static readonly List<(RectTransform, Item)> RowRects = new List<(RectTransform, Item)>();
        /// <summary>
        /// Check square of the new-colours switch on the welcome page. After leaving that page the
        /// destroyed object compares equal to null in Unity, so Refresh and UpdateTip skip it.
        /// </summary>
        private static Image _newColoursBox;
        /// <summary>
        /// Label of the "Apply to existing pins" button. ApplyColours overwrites it with the number
        /// of pins repainted.
        /// </summary>
        private static TextMeshProUGUI _applyLabel;

        // The last item that had its colour chosen, so closing the picker can remember
        // that colour for the next pin that wants one. Null while the icon picker is
        // open, which remembers nothing.
        private static Item _colourItem;

        /// <summary>
        /// Colour square for each row on the current page that has a colour entry. Refresh paints
        /// each one from its item's colour code.
        /// </summary>
        private static readonly Dictionary<Item, Image> Dots = new Dictionary<Item, Image>();
        /// <summary>
        /// Opacity label for each row on the current page that has an opacity entry. Refresh
        /// rewrites its percentage.
        /// </summary>
        private static readonly Dictionary<Item, TextMeshProUGUI> Fades = new Dictionary<Item, TextMeshProUGUI>();
        /// <summary>
        /// The button objects for Select all, Deselect all and Undo, hidden together on the welcome
        /// page.
        /// </summary>
        private static readonly List<GameObject> PageButtons = new List<GameObject>();
        /// <summary>
        /// One entry per sharing choice on the welcome page: its mode, check square, label and
        /// rectangle for hovering. ShowPage clears it and BuildWelcome refills it.
        /// </summary>
        private static readonly List<(Plugin.PinSharingMode, Image, TextMeshProUGUI, RectTransform)> ShareRows =
            new List<(Plugin.PinSharingMode, Image, TextMeshProUGUI, RectTransform)>();
        // Three ways to share pins, in the order the chooser shows them. Each carries
        // the sentence the player reads next to the radio button it names.
        private static readonly (Plugin.PinSharingMode, string, string)[] ShareChoices =
        {
            (Plugin.PinSharingMode.Everything, "Share all my pins",
                "Friends who read your cartography table get every pin on your map, the ones I place for you included."),
            (Plugin.PinSharingMode.HandPlacedOnly, "Share only pins I place myself",
                "Friends get the pins you placed by hand. The ore, berries and the rest that I mark for you stay on your map alone, so their maps are not buried."),
            (Plugin.PinSharingMode.Nothing, "Share no pins",
                "The table still shares the ground you have explored, but none of your pins. Pins your friends share still reach you.")
        };
        /// <summary>
        /// Item, check square, icon and name label for each row on the current page, so Refresh can
        /// restyle the rows without rebuilding them.
        /// </summary>
        private static readonly List<(Item, Image, Image, TextMeshProUGUI)> Rows = new List<(Item, Image, Image, TextMeshProUGUI)>();

        /// <summary>
        /// One page of the menu. Snapshot holds each item's On at the page's first showing,
        /// index-matched to Items for Undo.
        /// </summary>
        private sealed class Page
        {
            public string Title;
            public bool IsWelcome;
            public bool[] Snapshot;
            public List<Item> Items = new List<Item>();
        }

        // A hover that grows the whole row a few percent and warms its colour, then
        // settles back. Exponential approach, not a tween: hover and release both
        // look intentional from any point they are interrupted at.
        private sealed class HoverFx : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
        {
            /// <summary>
            /// Rate of the exponential approach. The per-frame factor is 1 - e^(-14·dt), so at 60
            /// fps (dt ≈ 0.0167) each frame closes about 21% of the remaining gap, at any frame
            /// rate.
            /// </summary>
            private const float Speed = 14f;

            private Graphic _back;
            private Color _rest;
            private Color _hover;
            private float _grow;
            /// <summary>
            /// Hover progress from 0 (rest) to 1 (fully hovered). It drives both the colour blend
            /// and the grow.
            /// </summary>
            private float _t;
            private float _target;
            /// <summary>
            /// Extra scale multiplier that dips to 0.97 while the pointer is held down, on top of
            /// the hover grow.
            /// </summary>
            private float _press = 1f;
            private float _pressTarget = 1f;

            /// <summary>
            /// grow is the scale at full hover: 1.02 for rows and 1.05 for buttons in this menu.
            /// back may be null, and then only the scale changes.
            /// </summary>
            public void Bind(Graphic back, Color rest, Color hover, float grow)
            {
                _back = back;
                _rest = rest;
                _hover = hover;
                _grow = grow;
            }

            public void OnPointerEnter(PointerEventData e)
            {
                _target = 1f;
            }

            public void OnPointerExit(PointerEventData e)
            {
                // Leaving also releases the press, so a row the pointer is dragged off while held
                // does not stay shrunk.
                _target = 0f;
                _pressTarget = 1f;
            }

            public void OnPointerDown(PointerEventData e)
            {
                _pressTarget = 0.97f;
            }

            public void OnPointerUp(PointerEventData e)
            {
                _pressTarget = 1f;
            }

            private void Update()
            {
                // Nothing to animate once both values sit on their targets, so a resting row costs
                // no work per frame.
                if (Mathf.Approximately(_t, _target) && Mathf.Approximately(_press, _pressTarget))
                    return;

                float factor = 1f - Mathf.Exp(-Speed * Time.unscaledDeltaTime);
                // Snaps once within 0.01. Without this the lerp would only ever approach the
                // target and the early return above would never trigger.
                _t = Mathf.Abs(_t - _target) < 0.01f ? _target : Mathf.Lerp(_t, _target, factor);
                _press = Mathf.Abs(_press - _pressTarget) < 0.002f ? _pressTarget : Mathf.Lerp(_press, _pressTarget, factor);

                if (_back != null)
                    _back.color = Color.Lerp(_rest, _hover, _t);

                // Example: a row fully hovered and held scales by 1.02 × 0.97 ≈ 0.989. Fully
                // hovered and released, it scales by 1.02.
                float s = Mathf.Lerp(1f, _grow, _t) * _press;
                transform.localScale = new Vector3(s, s, 1f);
            }
        }

        // Escape backs out of an open picker first, and only otherwise closes the menu.
        private sealed class Keys : MonoBehaviour
        {
            /// <summary>
            /// Lives on the menu root, so it runs only while the menu exists and dies with it in
            /// Close.
            /// </summary>
            private void Update()
            {
                if (ZInput.GetKeyDown(KeyCode.Escape, true))
                {
                    if (_picker != null)
                        ClosePicker();
                    else
                        Close(false);
                    return;
                }

                // Tooltip follow and hit-testing run every frame from here, after the Escape
                // check, so a closing frame does no tip work.
                UpdateTip();

                // Holds any open map in its large mode for as long as the menu is up.
                if (Minimap.instance != null && Minimap.IsOpen())
                {
                    Minimap.instance.SetMapMode(Minimap.MapMode.Large);
                }
            }
        }

        /// <summary>
        /// One row of the menu. On, Icon, Colour and Opacity are working values. The Original
        /// fields hold what BuildPages read from the configuration, and Save writes only where the
        /// two differ.
        /// </summary>
        private sealed class Item
        {
            public string Name;
            /// <summary>
            /// Chosen icon index, -1 when the row has no icon entry. Refresh and the picker then
            /// show FallbackIcon instead.
            /// </summary>
            public int Icon;
            public int DefaultIcon;
            /// <summary>
            /// The category's icon for kind rows, used when Icon is -1. It is -1 on single category
            /// rows, which carry their own icon entry.
            /// </summary>
            public int FallbackIcon;
            public ConfigEntry<PinIcon> IconEntry;

            public string Description;
            public bool OriginalOn;
            public int OriginalIcon;

            // The pin's own colour, where there is one to have: per kind, and for the rows
            // that sit beside the subtypes.
            public string ColourKey;
            public ConfigEntry<string> ColourEntry;
            /// <summary>
            /// Packed colour code from PinStyles. 0 means no colour of its own, shown as a faint
            /// white square and "none" in the tooltip.
            /// </summary>
            public int Colour;
            public int OriginalColour;

            // Each pin's own fade, in 25 percent steps.
            public ConfigEntry<int> OpacityEntry;
            /// <summary>
            /// 100, 75, 50 or 25 once stepped in the menu. It starts at the configured value, or
            /// 100 where there is no opacity entry.
            /// </summary>
            public int Opacity;
            public int OriginalOpacity;

            // Which biomes a subtype's dungeons spawn in, worked out from the world's own
            // locations instead of a table kept in step by hand. Null where it does not
            // apply, so nothing changes for the rows around it.
            public string Biomes;

            /// <summary>
            /// The switch Save writes On to: the subtype or pickable-group switch for kind rows,
            /// the category's enabled switch for single rows.
            /// </summary>
            public ConfigEntry<bool> Entry;
            public PinCategory Category;
            /// <summary>
            /// True for subtype and pickable-group rows. Save recomputes the enabled switch of each
            /// such category whose rows changed.
            /// </summary>
            public bool IsKind;
            public bool On;
            /// <summary>
            /// Set only on the first row of a group. ShowPage then starts a labelled column before
            /// that row.
            /// </summary>
            public string Heading;
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Patch_Land
        {
            private static void Postfix(Player __instance)
            {
                // Better Map's pins for this world are taken over on every spawn; a second run adds none.
                if (__instance == Player.m_localPlayer)
                    BetterMapImport.Run();

                // The greeting is queued only for the local player, only while the flag file is
                // absent, and only when the game's tutorial object exists and tutorials are
                // switched on.
                if (__instance != Player.m_localPlayer || File.Exists(Flag) || Tutorial.instance == null || !Raven.m_tutorialsEnabled)
                    return;

                // A raven is spawned at the origin when none exists yet, so the queued text has a
                // raven to speak it.
                if (!Raven.IsInstantiated())
                {
                    UnityEngine.Object.Instantiate(Tutorial.instance.m_ravenPrefab, Vector3.zero, Quaternion.identity);
                }

                Raven.AddTempText(Key, Topic, Text, "", false);
            }
        }

        // While the menu is open the player takes no input and the cursor stays free.
        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        private static class Patch_TakeInput
        {
            /// <summary>
            /// Returning false here keeps every player control from reading input while the menu is
            /// open.
            /// </summary>
            private static void Postfix(ref bool __result)
            {
                if (IsOpen)
                    __result = false;
            }
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class Patch_Cursor
        {
            /// <summary>
            /// Runs after the game has set its own cursor state, so the menu's free, visible cursor
            /// wins on every call while it is open.
            /// </summary>
            private static void Postfix()
            {
                if (!IsOpen)
                    return;

                ZCursor.LockState = CursorLockMode.None;
                ZCursor.Show();
            }
        }

        [HarmonyPatch(typeof(Player), "SetSeenTutorial")]
        private static class Patch_Talked
        {
            private static void Postfix(Player __instance, string name)
            {
                // This fires for every tutorial the player marks seen. Only the setup key leads on
                // to the menu.
                if (name != Key)
                    return;

                // Started on the player component, so the coroutine stops if that player object
                // goes away.
                __instance.StartCoroutine(OpenAfterTalk());
            }
        }

        /// <summary>
        /// Waits in two phases: up to 1 second for the raven's dialogue to appear, then up to 20
        /// seconds for it to go away. With no raven or chat it opens at once.
        /// </summary>
        private static IEnumerator OpenAfterTalk()
        {
            Raven raven = UnityEngine.Object.FindFirstObjectByType<Raven>();
            if (raven != null && Chat.instance != null)
            {
                float waited = 0f;
                while (waited < 1f && !Chat.instance.IsDialogVisible(raven.gameObject))
                {
                    yield return null;
                    waited += Time.unscaledDeltaTime;
                }

                waited = 0f;
                // raven != null also ends the wait when the raven object is destroyed
                // mid-dialogue.
                while (raven != null && waited < 20f && Chat.instance.IsDialogVisible(raven.gameObject))
                {
                    yield return null;
                    waited += Time.unscaledDeltaTime;
                }
            }

            // Open ignores the call when the menu is already up or there is no local player.
            Open();
        }

        /// <summary>
        /// Any category not listed, Trader included, gets the traders table. The callers pass only
        /// kind categories.
        /// </summary>
        private static Subtypes.Entry[] TableOf(PinCategory category)
        {
            switch (category)
            {
                case PinCategory.Ore: return Subtypes.Ores;
                case PinCategory.Dungeon: return Subtypes.Dungeons;
                case PinCategory.Camp: return Subtypes.Camps;
                case PinCategory.BossAltar: return Subtypes.Bosses;
                case PinCategory.Miniboss: return Subtypes.Minibosses;
                case PinCategory.Landmark: return Subtypes.Landmarks;
                case PinCategory.Spawner: return Subtypes.Spawners;
                default: return Subtypes.Traders;
            }
        }

        // Every setting this menu can change: the sharing and colour choices, the
        // subtype kinds, the rows that sit beside them, and the pickable groups.
        internal static IEnumerable<ConfigEntryBase> Entries()
        {
            // Gathers every entry the menu can touch. Look adds the colour and opacity entries for
            // one colour key. Lookups that return null are added anyway and filtered out at the
            // end.
            var all = new List<ConfigEntryBase> { Plugin.PinSharing, Plugin.NewDefaultColours };
            void Look(string key) { all.Add(Plugin.KindColourEntry(key)); all.Add(Plugin.KindOpacityEntry(key)); }
            foreach (PinCategory category in KindCategories)
            {
                Plugin.CategorySettings settings = Plugin.SettingsFor(category);
                if (settings == null)
                    continue;

                all.Add(settings.Enabled);
                foreach (var entry in Subtypes.DistinctOf(TableOf(category)))
                {
                    // A subtype with no switch is skipped entirely, so its icon and colour entries
                    // are not listed either, matching AddKinds.
                    if (Plugin.KindSwitch(category, entry.Name) == null) continue;
                    all.Add(Plugin.KindSwitch(category, entry.Name));
                    all.Add(Plugin.KindIcon(entry.Name));
                    Look(KindColours.KeyFor(category, entry.Name));
                }
            }

            // Single rows contribute their enabled switch, their category icon and the colour
            // entries keyed by category alone.
            foreach (PinCategory category in RowCategories)
            {
                Plugin.CategorySettings settings = Plugin.SettingsFor(category);
                if (settings == null)
                    continue;

                all.Add(settings.Enabled);
                all.Add(settings.IconIndex);
                Look(KindColours.KeyFor(category, null));
            }

            Plugin.CategorySettings pickables = Plugin.SettingsFor(PinCategory.Pickable);
            if (pickables != null)
            {
                all.Add(pickables.Enabled);
                foreach (PickableGroup g in PickGroups)
                {
                    all.Add(Plugin.PickableSwitch(g));
                    all.Add(Plugin.PickableIcon(g));
                    // Pickable groups are keyed by group name, the same key AddGroup gives the
                    // rows.
                    Look(g.ToString());
                }
            }

            // The filter is deferred, so nulls are dropped as the caller enumerates the result.
            return all.Where(e => e != null);
        }

        private static List<Page> BuildPages()
        {
            // Sharing and colour choices restart from the saved values, just like the rows.
            _sharing = Plugin.PinSharing.Value;
            _newColours = Plugin.NewDefaultColours.Value;
            var pages = new List<Page>
            {
                new Page { Title = "Hugin's map", IsWelcome = true },
                KindPage("Ores", PinCategory.Ore),
                KindPage("Dungeons", PinCategory.Dungeon),
                KindPage("Camps and villages", PinCategory.Camp)
            };

            // Altars and minibosses share one page, each set under its own heading. They stay
            // separate categories for Save's enabled switches.
            Page bosses = KindPage("Bosses", PinCategory.BossAltar, "Boss altars");
            AddKinds(bosses, PinCategory.Miniboss, "Minibosses");
            pages.Add(bosses);

            Page groups = new Page { Title = "Berries and things to pick" };
            foreach (PickableGroup g in PickGroups)
                AddGroup(groups, g);
            pages.Add(groups);

            pages.Add(KindPage("Landmarks", PinCategory.Landmark));
            pages.Add(KindPage("Creature spawners", PinCategory.Spawner));

            Page others = new Page { Title = "Everything else" };
            foreach (PinCategory category in RowCategories)
                AddCategory(others, category);
            // Traders are appended after the single rows, with a heading of their own.
            AddKinds(others, PinCategory.Trader, "Traders");
            pages.Add(others);

            // Originals are captured only after every page is built, so each row's starting point
            // is exactly what the configuration held at Open.
            foreach (Item row in pages.SelectMany(p => p.Items))
            {
                row.OriginalOn = row.On;
                row.OriginalIcon = row.Icon;

                row.ColourEntry = row.ColourKey == null ? null : Plugin.KindColourEntry(row.ColourKey);
                // Colour and OriginalColour start equal, so an untouched row never counts as
                // changed.
                row.OriginalColour = row.Colour = CodeOf(row.ColourEntry);

                row.OpacityEntry = row.ColourKey == null ? null : Plugin.KindOpacityEntry(row.ColourKey);
                // Rows without an opacity entry read as 100% and never count as changed.
                row.OriginalOpacity = row.Opacity = row.OpacityEntry == null ? 100 : row.OpacityEntry.Value;
            }

            // Pages that ended up with no rows are dropped, for example when a category's settings
            // are missing, but the welcome page always stays.
            return pages.Where(p => p.IsWelcome || p.Items.Count > 0).ToList();
        }

        private static Page KindPage(string title, PinCategory category, string heading = null)
        {
            var page = new Page { Title = title };
            AddKinds(page, category, heading);
            return page;
        }

        /// <summary>
        /// Adds one row per distinct subtype that has a switch. A row shows ticked only when both
        /// the category and the subtype switch are on, so a subtype left on under a disabled
        /// category appears off.
        /// </summary>
        private static void AddKinds(Page page, PinCategory category, string heading)
        {
            Subtypes.Entry[] table = TableOf(category);
            Plugin.CategorySettings settings = Plugin.SettingsFor(category);
            // first turns false only after a row is actually added, so skipped subtypes never
            // swallow the heading.
            bool first = true;
            foreach (var entry in Subtypes.DistinctOf(table))
            {
                ConfigEntry<bool> sw = Plugin.KindSwitch(category, entry.Name);
                if (sw == null || settings == null)
                    continue;

                ConfigEntry<PinIcon> icon = Plugin.KindIcon(entry.Name);
                page.Items.Add(new Item
                {
                    Name = SetupText.KindName(entry.Name),
                    IconEntry = icon,
                    Icon = icon == null ? -1 : (int)icon.Value,
                    DefaultIcon = icon == null ? -1 : (int)(PinIcon)icon.DefaultValue,
                    FallbackIcon = (int)settings.IconIndex.Value,
                    Description = SetupText.For(entry.Name, category),
                    Biomes = BiomesOf(table, entry.Name),
                    Entry = sw,
                    Category = category,
                    IsKind = true,
                    On = settings.Enabled.Value && sw.Value,
                    ColourKey = KindColours.KeyFor(category, entry.Name),
                    Heading = first ? heading : null
                });
                first = false;
            }
        }

        /// <summary>
        /// One row for the whole category. It picks the category's own icon entry, so it has no
        /// fallback, and Save writes its enabled switch directly.
        /// </summary>
        private static void AddCategory(Page page, PinCategory category)
        {
            Plugin.CategorySettings settings = Plugin.SettingsFor(category);
            if (settings == null)
                return;

            page.Items.Add(new Item
            {
                Name = SetupText.RowName(category),
                IconEntry = settings.IconIndex,
                Icon = (int)settings.IconIndex.Value,
                DefaultIcon = (int)(PinIcon)settings.IconIndex.DefaultValue,
                FallbackIcon = -1,
                Description = SetupText.ForCategory(category, settings.Enabled.Description.Description),
                Entry = settings.Enabled,
                Category = category,
                On = settings.Enabled.Value,
                ColourKey = KindColours.KeyFor(category, null)
            });
        }

        /// <summary>
        /// A pickable group behaves like a subtype: ticked only when pickables are enabled and its
        /// switch is on. It is keyed by group name for colours.
        /// </summary>
        private static void AddGroup(Page page, PickableGroup group)
        {
            ConfigEntry<bool> sw = Plugin.PickableSwitch(group);
            Plugin.CategorySettings settings = Plugin.SettingsFor(PinCategory.Pickable);
            if (sw == null || settings == null)
                return;

            page.Items.Add(new Item
            {
                Name = SetupText.GroupName(group),
                Entry = sw,
                IconEntry = Plugin.PickableIcon(group),
                Icon = Plugin.PickableIcon(group) == null ? -1 : (int)Plugin.PickableIcon(group).Value,
                DefaultIcon = Plugin.PickableIcon(group) == null ? -1 : (int)(PinIcon)Plugin.PickableIcon(group).DefaultValue,
                FallbackIcon = (int)settings.IconIndex.Value,
                Description = SetupText.ForGroup(group),
                Category = PinCategory.Pickable,
                IsKind = true,
                On = settings.Enabled.Value && sw.Value,
                ColourKey = group.ToString()
            });
        }

        /// <summary>
        /// Returns null outside a loaded world and when no enabled location maps to this subtype.
        /// The tooltip then skips the "Found in" line.
        /// </summary>
        private static string BiomesOf(Subtypes.Entry[] table, string kind)
        {
            if (ZoneSystem.instance == null)
                return null;

            Heightmap.Biome union = 0;
            foreach (ZoneSystem.ZoneLocation loc in ZoneSystem.instance.m_locations)
            {
                if (loc == null || !loc.m_enable || string.IsNullOrEmpty(loc.m_prefabName))
                    continue;
                if (Subtypes.Match(table, loc.m_prefabName, null) != kind)
                    continue;
                // Biome flags are ORed, so several locations in one biome add it once.
                union |= loc.m_biome;
            }

            if (union == 0)
                return null;

            // One name per set bit, in the order the biomes are declared in, which is how
            // the game's own lists read. Power-of-two values only, so every part is one
            // named biome and a combined value falls out on its own.
            var names = new List<string>();
            // Example: a union with two biome bits set yields both localized names joined with ",
            // ". Composite values and the All value are skipped, so only single-bit biomes are
            // named.
            foreach (Heightmap.Biome one in Enum.GetValues(typeof(Heightmap.Biome)))
            {
                if (one == 0 || one == Heightmap.Biome.All)
                    continue;
                if ((union & one) == one && Mathf.IsPowerOfTwo((int)one))
                    names.Add(Localization.instance.Localize("$biome_" + one.ToString().ToLowerInvariant()));
            }

            return string.Join(", ", names);
        }

        // 0 for an unreadable entry, so a colour file with nothing in it simply does not
        // mark the page as changed instead of writing the same key back over itself.
        private static int CodeOf(ConfigEntry<string> entry)
        {
            // Tolerates surrounding spaces and an optional leading '#': " #ff8800 " is parsed as
            // "#ff8800". A null entry or a failed parse gives 0.
            if (entry == null || !ColorUtility.TryParseHtmlString("#" + entry.Value.Trim().TrimStart('#'), out Color c))
                return 0;

            return PinStyles.ToCode(c);
        }

        /// <summary>
        /// Writes only what changed since BuildPages, so untouched settings are not rewritten and
        /// raise no change events.
        /// </summary>
        private static void Save()
        {
            if (Plugin.PinSharing.Value != _sharing)
                Plugin.PinSharing.Value = _sharing;
            if (Plugin.NewDefaultColours.Value != _newColours)
                Plugin.NewDefaultColours.Value = _newColours;

            var updatedKinds = new HashSet<PinCategory>();
            foreach (Item item in _pages.SelectMany(p => p.Items))
            {
                // The icon entry takes the index back as the enum.
                if (item.IconEntry != null && item.Icon != item.OriginalIcon)
                    item.IconEntry.Value = (PinIcon)item.Icon;

                if (item.ColourEntry != null && item.Colour != item.OriginalColour)
                {
                    // Code 0 goes back as an empty entry. Any other code is written as six hex
                    // digits with no '#', and the colour is remembered for the wheel.
                    item.ColourEntry.Value = item.Colour == 0
                        ? string.Empty
                        : ColorUtility.ToHtmlStringRGB(PinStyles.FromCode(item.Colour));
                    ColourWheel.Remember(item.Colour);
                }

                if (item.OpacityEntry != null && item.Opacity != item.OriginalOpacity)
                    item.OpacityEntry.Value = item.Opacity;

                // Kind rows that changed mark their category for the pass below.
                if (item.On != item.OriginalOn)
                {
                    item.Entry.Value = item.On;
                    if (item.IsKind)
                        updatedKinds.Add(item.Category);
                }
            }

            // The enabled switch of each kind that had subtypes to choose from only turns
            // on when one of those is on, so a kind with nothing ticked is not half-enabled.
            foreach (PinCategory category in updatedKinds)
            {
                // The enabled switch becomes true only if some row of that category is on, across
                // all pages.
                Plugin.CategorySettings settings = Plugin.SettingsFor(category);
                // Example: the category is off while subtype A's switch is on, so A shows
                // unticked. The player ticks B, which turns the category on. The loop below then
                // writes false to A, so A does not start placing pins unbidden.
                if (settings != null)
                    settings.Enabled.Value = _pages.SelectMany(p => p.Items)
                        .Any(i => i.IsKind && i.Category == category && i.On);
                // Every subtype switch then takes what the menu showed, so one left on under the
                // disabled kind does not get pins unticked.
                foreach (Item kind in _pages.SelectMany(p => p.Items).Where(i => i.IsKind && i.Category == category))
                    kind.Entry.Value = kind.On;
            }
        }

        /// <summary>
        /// The input and cursor patches use this to know when the menu owns the screen.
        /// </summary>
        public static bool IsOpen => _root != null;

        public static void Open()
        {
            // Already open or no player in the world: nothing to do.
            if (_root != null || Player.m_localPlayer == null)
                return;

            // Opening by any route marks the greeting as done, so the raven does not offer it
            // again.
            if (!File.Exists(Flag))
                File.WriteAllText(Flag, "");

            // The large map, which is where the setting lives afterwards too.
            if (Minimap.instance != null && Minimap.IsOpen())
                Minimap.instance.SetMapMode(Minimap.MapMode.Large);

            // Build needs _pages for the Next button's last-page test, so the pages are made
            // first.
            _pages = BuildPages();
            _page = 0;
            Build();
            ShowPage(0);
        }

        /// <summary>
        /// Only Done passes true. "Not now" and Escape drop every working value with the canvas.
        /// </summary>
        private static void Close(bool save)
        {
            if (save)
                Save();

            UnityEngine.Object.Destroy(_root);
            _root = null;
            // The lookups hold objects from the destroyed canvas, so they are emptied for the next
            // Open.
            Rows.Clear();
            RowRects.Clear();
            Dots.Clear();
            Fades.Clear();
            // Cleared without ClosePicker, so a colour choice in progress is not remembered when
            // the menu simply closes.
            _colourItem = null;
            _picker = null;
            _tip = null;
        }

        /// <summary>
        /// Example: other root overlay canvases at orders 10 and 250 give 251. If none is above
        /// 199, the result is 200. It is capped at 32767, the largest sorting order.
        /// </summary>
        private static int AboveGameCanvases(Canvas own)
        {
            // One level above every other root screen canvas, at least 200, and never
            // past the highest sorting order a canvas can have.
            int order = 200;
            foreach (Canvas c in UnityEngine.Object.FindObjectsOfType<Canvas>())
            {
                if (c == own || !c.isRootCanvas || c.renderMode == RenderMode.WorldSpace)
                    continue;
                order = Mathf.Max(order, c.sortingOrder + 1);
            }
            return Mathf.Min(order, 32767);
        }

        private static void Build()
        {
            _root = new GameObject("LanrorioPinsSetup");
            // Kept across scene loads, so the window survives anything that reloads the scene
            // while it is up.
            UnityEngine.Object.DontDestroyOnLoad(_root);

            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = AboveGameCanvases(canvas);

            var scaler = _root.AddComponent<CanvasScaler>();
            // Laid out at 1920 by 1080 and scaled with the screen, blending width and height
            // equally.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            _root.AddComponent<GraphicRaycaster>();
            _root.AddComponent<Keys>();

            // Box leaves centred anchors, so the 860 by 640 panel sits in the middle of the
            // screen.
            RectTransform panel = _panel = Box(_root.transform, "Panel", Panel, new Vector2(860f, 640f));
            Edge(panel, true);
            Edge(panel, false);

            _title = Label(panel, "Title", 34f, Warm, TextAlignmentOptions.TopLeft, new Vector2(36f, -26f), new Vector2(520f, 44f));
            _pageNo = Label(panel, "PageNo", 17f, new Color(Warm.r, Warm.g, Warm.b, 0.6f), TextAlignmentOptions.TopLeft,
                new Vector2(38f, -72f), new Vector2(400f, 24f));

            PageButtons.Clear();
            // Button returns its label, so the parent is the button object that ShowPage hides.
            PageButtons.Add(Button(panel, "Select all", new Vector2(-322f, -30f), 128f, true, () => SetAll(true)).transform.parent.gameObject);
            PageButtons.Add(Button(panel, "Deselect all", new Vector2(-180f, -30f), 128f, true, () => SetAll(false)).transform.parent.gameObject);
            PageButtons.Add(Button(panel, "Undo", new Vector2(-38f, -30f), 128f, true, Undo).transform.parent.gameObject);

            // Grid anchored top-left at (36, -112) inside the panel. Every row position below is
            // relative to its corner.
            var gridObject = new GameObject("Grid", typeof(RectTransform));
            gridObject.transform.SetParent(panel, false);
            _grid = (RectTransform)gridObject.transform;
            _grid.anchorMin = _grid.anchorMax = new Vector2(0f, 1f);
            _grid.pivot = new Vector2(0f, 1f);
            _grid.anchoredPosition = new Vector2(36f, -112f);
            _grid.sizeDelta = new Vector2(788f, 440f);

            Button(panel, "Not now", new Vector2(-238f, 16f), 140f, false, () => Close(false));
            // Anchored left, while Not now and Next are anchored right.
            _backButton = Button(panel, "Back", new Vector2(36f, 16f), 140f, false, () => ShowPage(_page - 1), true)
                .transform.parent.gameObject;

            // Footer between Back and the right-hand buttons, wrapping its text. It is filled only
            // on the last page.
            _footer = Label(panel, "Footer", 14f, new Color(Warm.r, Warm.g, Warm.b, 0.6f), TextAlignmentOptions.Left,
                new Vector2(196f, -584f), new Vector2(270f, 52f));
            _footer.textWrappingMode = TextWrappingModes.Normal;

            BuildTip();

            // On the last page Next reads Done and saves before closing. Otherwise it advances one
            // page.
            _next = Button(panel, "Next", new Vector2(-36f, 16f), 140f, false, () =>
            {
                if (_page == _pages.Count - 1)
                {
                    Close(true);
                    return;
                }
                ShowPage(_page + 1);
            });
        }

        /// <summary>
        /// Out-of-range indices are ignored, so Back on page 0 or Next past the end does nothing.
        /// </summary>
        private static void ShowPage(int index)
        {
            if (index < 0 || index >= _pages.Count)
                return;

            _page = index;
            Page page = _pages[index];

            // Undo returns to what the page showed the player when he first opened it.
            if (page.Snapshot == null)
                page.Snapshot = page.Items.Select(i => i.On).ToArray();
            ShareRows.Clear();

            _title.text = page.Title;
            _pageNo.text = page.IsWelcome ? $"Page 1 of {_pages.Count}" : $"Page {index + 1} of {_pages.Count}  -  choose what gets a pin";
            foreach (GameObject b in PageButtons) b.SetActive(!page.IsWelcome);
            _footer.text = index == _pages.Count - 1 ? MoreSettings : "";
            _backButton.SetActive(index > 0);
            _next.text = index == _pages.Count - 1 ? "Done" : "Next";

            // Unity destroys these at the end of the frame, while the new rows are built at once
            // alongside them.
            foreach (Transform child in _grid)
                UnityEngine.Object.Destroy(child.gameObject);
            Rows.Clear();
            RowRects.Clear();
            Dots.Clear();
            Fades.Clear();
            // Any picker closes on a page change, and a colour in progress is remembered first.
            ClosePicker();

            if (page.IsWelcome)
            {
                BuildWelcome();
                return;
            }

            // Three columns of 262 wide, rows 34 high. The heading line is reserved in every
            // column when any heading exists.
            bool hasHeadings = page.Items.Any(i => i.Heading != null);
            int headingRows = hasHeadings ? 1 : 0;
            int column = 0, line = 0;
            // Example: 8 rows, no headings: limit = ceil(8 / 3) = 3, giving columns of 3, 3 and 2.
            // At least one row per column.
            int columnLimit = headingRows + Mathf.Max(1, Mathf.CeilToInt(page.Items.Count / 3f));
            foreach (Item item in page.Items)
            {
                if (item.Heading != null)
                {
                    // A heading starts a fresh column unless it is already at the top of one.
                    if (line > 0) { column++; line = 0; }
                    Label(_grid, "Heading", 15f, Bronze, TextAlignmentOptions.BottomLeft, new Vector2(column * 262f, -line * 34f), new Vector2(262f, 34f)).text = item.Heading.ToUpperInvariant();
                    line++;
                }
                // The third column never wraps, so overflow continues down it rather than off the
                // grid.
                if (line >= columnLimit && column < 2)
                {
                    column++;
                    line = headingRows;
                }
                AddRow(item, new Vector2(column * 262f, -line * 34f), 252f, 30f);
                line++;
            }

            Refresh();
        }

        // The welcome page itself: one chooser for how pins are shared at the table,
        // the pin colours, and a quiet note about the rest, which the configuration
        // still keeps.
        private static void BuildWelcome()
        {
            // Fixed layout: the intro at the top, share choices on the left from y = -204 in steps
            // of 36, pin colours at x = 446, then the note and the links.
            TextMeshProUGUI topic = Label(_grid, Topic, 20f, Warm, TextAlignmentOptions.TopLeft, Vector2.zero, new Vector2(788f, 150f));
            topic.textWrappingMode = TextWrappingModes.Normal;
            topic.fontStyle = FontStyles.Italic;
            topic.text = Welcome;

            Label(_grid, "Heading", 15f, Bronze, TextAlignmentOptions.BottomLeft, new Vector2(0f, -170f), new Vector2(788f, 30f)).text = "SHARING AT THE CARTOGRAPHY TABLE";

            for (int i = 0; i < ShareChoices.Length; i++)
            {
                (Plugin.PinSharingMode mode, string words, _) = ShareChoices[i];
                var row = new GameObject("Share", typeof(RectTransform), typeof(Image), typeof(Button));
                row.transform.SetParent(_grid, false);
                var rt = (RectTransform)row.transform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(0f, -204f - i * 36f);
                rt.sizeDelta = new Vector2(420f, 32f);
                row.GetComponent<Image>().color = RowRest;
                row.GetComponent<Button>().transition = Selectable.Transition.None;
                // Acts as a radio choice: the click only sets the working mode, and Refresh moves
                // the highlight.
                row.GetComponent<Button>().onClick.AddListener(() => { _sharing = mode; Refresh(); });
                row.AddComponent<HoverFx>().Bind(row.GetComponent<Image>(), RowRest, RowHover, 1.02f);
                // Gives the row the same UI sounds used elsewhere.
                IconGrid.SlotSounds(row);

                Image box = Box(rt, "Check", Bronze, new Vector2(18f, 18f)).GetComponent<Image>();
                RectTransform boxRect = (RectTransform)box.transform;
                boxRect.anchorMin = boxRect.anchorMax = new Vector2(0f, 0.5f);
                boxRect.anchoredPosition = new Vector2(16f, 0f);

                TextMeshProUGUI label = Label(rt, "Name", 17f, Warm, TextAlignmentOptions.Left, Vector2.zero, new Vector2(370f, 32f));
                RectTransform labelRect = (RectTransform)label.transform;
                labelRect.pivot = new Vector2(0f, 0.5f);
                labelRect.anchorMin = labelRect.anchorMax = new Vector2(0f, 0.5f);
                labelRect.anchoredPosition = new Vector2(40f, 0f);
                label.text = words;

                // Kept for Refresh's highlighting and UpdateTip's hover test.
                ShareRows.Add((mode, box, label, rt));
            }

            TextMeshProUGUI more = Label(_grid, "More", 15f,
                new Color(Warm.r, Warm.g, Warm.b, 0.6f), TextAlignmentOptions.TopLeft, new Vector2(0f, -330f), new Vector2(788f, 60f));
            more.textWrappingMode = TextWrappingModes.Normal;
            more.text = MoreSettings + " Press Next to choose what gets a pin.";

            // What a pin looks like when a kind has no colour of its own, and the
            // button that paints the pins already on the map the way new ones come out.
            Label(_grid, "Heading", 15f, Bronze, TextAlignmentOptions.BottomLeft, new Vector2(446f, -170f), new Vector2(TipWidth, 30f)).text = "PIN COLOURS";
            var colourRow = new GameObject("NewColours", typeof(RectTransform), typeof(Image), typeof(Button));
            colourRow.transform.SetParent(_grid, false);
            var colourRect = (RectTransform)colourRow.transform;
            colourRect.anchorMin = colourRect.anchorMax = colourRect.pivot = new Vector2(0f, 1f);
            colourRect.anchoredPosition = new Vector2(446f, -204f);
            colourRect.sizeDelta = new Vector2(TipWidth, 32f);
            colourRow.GetComponent<Image>().color = RowRest;
            colourRow.GetComponent<Button>().transition = Selectable.Transition.None;
            // Toggles only the working value. Save writes it on Done.
            colourRow.GetComponent<Button>().onClick.AddListener(() => { _newColours = !_newColours; Refresh(); });
            colourRow.AddComponent<HoverFx>().Bind(colourRow.GetComponent<Image>(), RowRest, RowHover, 1.02f);
            IconGrid.SlotSounds(colourRow);

            _newColoursBox = Box(colourRect, "Check", Bronze, new Vector2(18f, 18f)).GetComponent<Image>();
            RectTransform colourBoxRect = (RectTransform)_newColoursBox.transform;
            colourBoxRect.anchorMin = colourBoxRect.anchorMax = new Vector2(0f, 0.5f);
            colourBoxRect.anchoredPosition = new Vector2(16f, 0f);

            TextMeshProUGUI colourLabel = Label(colourRect, "Name", 17f, Warm, TextAlignmentOptions.Left, Vector2.zero, new Vector2(290f, 32f));
            RectTransform colourLabelRect = (RectTransform)colourLabel.transform;
            colourLabelRect.pivot = new Vector2(0f, 0.5f);
            colourLabelRect.anchorMin = colourLabelRect.anchorMax = new Vector2(0f, 0.5f);
            colourLabelRect.anchoredPosition = new Vector2(40f, 0f);
            colourLabel.text = "New default colours";

            // Apply is parented to the grid, so it is destroyed with the welcome page.
            _applyLabel = Button(_grid, "Apply to existing pins", Vector2.zero, TipWidth, true, ApplyColours, true);
            ((RectTransform)_applyLabel.transform.parent).anchoredPosition = new Vector2(446f, -244f);

            // Links to more mods by the same author.
            Label(_grid, "Heading", 15f, Bronze, TextAlignmentOptions.BottomLeft, new Vector2(0f, -384f), new Vector2(788f, 26f)).text = "MORE OF LANRORIO'S MODS";
            // Each button opens its page in the system browser.
            LinkButton("Thunderstore", "https://thunderstore.io/c/valheim/p/Lanrorio/", new Vector2(0f, -414f));
            LinkButton("Hexium", "https://valheim.hexium.gg/?q=Lanrorio", new Vector2(176f, -414f));

            Refresh();
        }

        // Paints what this menu shows onto the pins already on the map, passing along
        // the colours and fades changed here so it repaints with what the player just
        // chose rather than what was saved before.
        private static void ApplyColours()
        {
            // Only colours and fades changed in this session are passed. It repaints pins on the
            // map now but saves no settings, which still wait for Done.
            var colours = new Dictionary<string, int>();
            var fades = new Dictionary<string, int>();
            foreach (Item item in _pages.SelectMany(p => p.Items))
            {
                if (item.ColourKey != null && item.Colour != item.OriginalColour)
                    colours[item.ColourKey] = item.Colour;
                if (item.ColourKey != null && item.Opacity != item.OriginalOpacity)
                    fades[item.ColourKey] = item.Opacity;
            }

            int repainted = KindColours.ApplyToExisting(colours, fades);

            if (_applyLabel != null)
                _applyLabel.text = repainted == 1 ? "Updated 1 pin" : $"Updated {repainted} pins";
        }

        private static void LinkButton(string text, string url, Vector2 at)
        {
            // The label's parent is the button object, repositioned to the given grid point.
            RectTransform rect = (RectTransform)Button(_grid, text, Vector2.zero, 160f, true, () => Application.OpenURL(url), true).transform.parent;
            rect.anchoredPosition = at;
        }

        /// <summary>
        /// Row layout from the left: check at 16, icon at 46, colour square at 70 (which pushes the
        /// name to 92), and the opacity label on the right, which reserves 44 for itself.
        /// </summary>
        private static void AddRow(Item item, Vector2 at, float width, float height)
        {
            var row = new GameObject("Row", typeof(RectTransform), typeof(Image), typeof(Button));
            row.transform.SetParent(_grid, false);
            var rt = (RectTransform)row.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = at;
            rt.sizeDelta = new Vector2(width, height);

            Image back = row.GetComponent<Image>();
            back.color = RowRest;
            Button hit = row.GetComponent<Button>();
            hit.transition = Selectable.Transition.None;
            // Toggles only the working On. Save applies it, and the row restyles in place.
            hit.onClick.AddListener(() => { item.On = !item.On; Refresh(); });
            row.AddComponent<HoverFx>().Bind(back, RowRest, RowHover, 1.02f);
            IconGrid.SlotSounds(row);

            Image box = Box(rt, "Check", Bronze, new Vector2(18f, 18f)).GetComponent<Image>();
            RectTransform boxRect = (RectTransform)box.transform;
            boxRect.anchorMin = boxRect.anchorMax = new Vector2(0f, 0.5f);
            boxRect.anchoredPosition = new Vector2(16f, 0f);

            // The pin's own icon, as it sits on the map. Where the row has an icon of its
            // own to choose, clicking it opens the icon picker.
            Image icon = Box(rt, "Icon", Color.white, new Vector2(26f, 26f)).GetComponent<Image>();
            RectTransform iconRect = (RectTransform)icon.transform;
            iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);
            iconRect.anchoredPosition = new Vector2(46f, 0f);
            icon.preserveAspect = true;
            if (item.IconEntry != null)
            {
                // Only rows with an icon entry get a clickable icon and a frame. The others show a
                // fixed icon.
                icon.gameObject.AddComponent<Button>().onClick.AddListener(() => OpenPicker(item));
                Image frame = Box(iconRect, "Frame", IconGrid.Resting, new Vector2(32f, 32f)).GetComponent<Image>();
                frame.sprite = IconGrid.Border;
                frame.type = Image.Type.Sliced;
                frame.raycastTarget = false;
                icon.gameObject.AddComponent<CellHover>().Bind(frame);
            }

            // The pin's own colour, where it has one to choose, right of the icon.
            // Clicking it opens the colour picker.
            float nameLeft = 66f;
            if (item.ColourEntry != null)
            {
                Image dot = Box(rt, "Colour", Color.white, new Vector2(14f, 14f)).GetComponent<Image>();
                RectTransform dotRect = (RectTransform)dot.transform;
                dotRect.anchorMin = dotRect.anchorMax = new Vector2(0f, 0.5f);
                dotRect.anchoredPosition = new Vector2(70f, 0f);

                dot.gameObject.AddComponent<Button>().onClick.AddListener(() => OpenColour(item));
                Image ring = Box(dotRect, "Frame", IconGrid.Resting, Vector2.zero).GetComponent<Image>();
                ring.sprite = IconGrid.Border;
                ring.type = Image.Type.Sliced;
                ring.raycastTarget = false;
                // The ring reaches 15% past the dot on each side, so the 14 px square gets a ring
                // about 18 px wide.
                ring.rectTransform.anchorMin = new Vector2(-0.15f, -0.15f);
                ring.rectTransform.anchorMax = new Vector2(1.15f, 1.15f);
                ring.rectTransform.offsetMin = ring.rectTransform.offsetMax = Vector2.zero;
                dot.gameObject.AddComponent<CellHover>().Bind(null);

                Dots[item] = dot;
                nameLeft = 92f;
            }

            // The pin's own fade, on the row's right edge: click to step down in
            // 25-point notches, back to 100 after 25.
            float namePad = 4f;
            if (item.OpacityEntry != null)
            {
                TextMeshProUGUI fade = Label(rt, "Opacity", 14f, Bronze, TextAlignmentOptions.Right, Vector2.zero, new Vector2(40f, height));
                RectTransform fadeRect = (RectTransform)fade.transform;
                fadeRect.pivot = new Vector2(1f, 0.5f);
                fadeRect.anchorMin = fadeRect.anchorMax = new Vector2(1f, 0.5f);
                fadeRect.anchoredPosition = new Vector2(-4f, 0f);
                fade.raycastTarget = true;
                fade.gameObject.AddComponent<Button>().onClick.AddListener(() =>
                {
                    // Steps 100 → 75 → 50 → 25 → 100. A configured value in between, such as 60,
                    // drops to the next notch, 50.
                    item.Opacity = item.Opacity > 75 ? 75 : item.Opacity > 50 ? 50 : item.Opacity > 25 ? 25 : 100;
                    Refresh();
                });
                Fades[item] = fade;
                namePad = 44f;
            }

            // The name fills what is left between the icon or colour square and the opacity label,
            // with an ellipsis when it is too long.
            TextMeshProUGUI label = Label(rt, "Name", 17f, Warm, TextAlignmentOptions.Left, new Vector2(nameLeft, 0f), new Vector2(width - nameLeft - namePad, height));
            RectTransform labelRect = (RectTransform)label.transform;
            labelRect.pivot = new Vector2(0f, 0.5f);
            labelRect.anchorMin = labelRect.anchorMax = new Vector2(0f, 0.5f);
            labelRect.anchoredPosition = new Vector2(nameLeft, 0f);
            label.text = item.Name;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;

            Rows.Add((item, box, icon, label));
            RowRects.Add((rt, item));
        }

        /// <summary>
        /// Restyles every piece from the working state without rebuilding anything. Every click
        /// handler calls it after changing a value.
        /// </summary>
        private static void Refresh()
        {
            foreach (var (mode, box, label, _) in ShareRows)
            {
                box.color = mode == _sharing ? Bronze : new Color(Bronze.r, Bronze.g, Bronze.b, 0.25f);
                label.color = new Color(Warm.r, Warm.g, Warm.b, mode == _sharing ? 1f : 0.45f);
            }
            if (_newColoursBox != null)
                _newColoursBox.color = _newColours ? Bronze : new Color(Bronze.r, Bronze.g, Bronze.b, 0.25f);
            foreach (KeyValuePair<Item, Image> pair in Dots)
            {
                Item item = pair.Key;
                Image dot = pair.Value;
                dot.color = item.Colour != 0 ? PinStyles.FromCode(item.Colour) : new Color(1f, 1f, 1f, 0.12f);
                // The ring of the row whose colour picker is open turns gold. All other rings
                // rest.
                dot.transform.GetChild(0).GetComponent<Image>().color = item == _colourItem ? IconGrid.SelectedGold : IconGrid.Resting;
            }
            foreach (KeyValuePair<Item, TextMeshProUGUI> pair in Fades)
                pair.Value.text = pair.Key.Opacity + "%";
            foreach (var (item, box, icon, label) in Rows)
            {
                box.color = item.On ? Bronze : new Color(Bronze.r, Bronze.g, Bronze.b, 0.25f);

                // The pin's own icon, dimmed where the row is off, the way a switch dims:
                // tells the player which things he is about to give a pin to.
                int code = item.Icon >= 0 ? item.Icon : item.FallbackIcon;
                icon.sprite = CustomIcons.SpriteForPicker(code);
                icon.enabled = icon.sprite != null;
                icon.color = new Color(1f, 1f, 1f, item.On ? 1f : 0.35f);

                label.color = new Color(Warm.r, Warm.g, Warm.b, item.On ? 1f : 0.45f);
            }
        }

        // Every row on the current page on or off at once.
        private static void SetAll(bool on)
        {
            // The welcome page has no rows, and its buttons are hidden there anyway.
            if (_pages[_page].IsWelcome)
                return;
            foreach (Item item in _pages[_page].Items)
                item.On = on;
            Refresh();
        }

        private static void Undo()
        {
            // Restores only On from the snapshot. Icon, colour and opacity changes on the page
            // remain.
            Page page = _pages[_page];
            for (int i = 0; i < page.Items.Count; i++)
                page.Items[i].On = page.Snapshot[i];
            Refresh();
        }

        // The full set of icons the game picks pins from, in a grid, with a button
        // back to the default icon.
        private static void OpenPicker(Item item)
        {
            // Only one picker at a time. The icon picker opens at the panel's top-right corner,
            // seven cells wide, above everything else in the panel.
            ClosePicker();

            RectTransform picker = Box(_panel, "IconPicker", new Color(0.03f, 0.03f, 0.025f, 1f), new Vector2(IconGrid.PanelWidth(7), 470f));
            picker.pivot = picker.anchorMin = picker.anchorMax = new Vector2(1f, 1f);
            picker.anchoredPosition = new Vector2(-24f, -100f);
            _picker = picker.gameObject;
            picker.SetAsLastSibling();
            Edge(picker, true);

            TextMeshProUGUI title = Label(picker, "Title", 18f, Warm, TextAlignmentOptions.TopLeft, new Vector2(14f, -12f), new Vector2(220f, 26f));
            title.text = "Icon for " + item.Name;
            title.textWrappingMode = TextWrappingModes.NoWrap;
            title.overflowMode = TextOverflowModes.Ellipsis;
            Button(picker, "Use default", new Vector2(-10f, -8f), 120f, true, () =>
            {
                // Use default sets the entry's default index, even where that equals the fallback.
                item.Icon = item.DefaultIcon;
                ClosePicker();
                Refresh();
            }).fontSize = 15f;

            // The grid is built from a map button template. Picking a cell stores its index and
            // closes the picker.
            List<Image> cells = IconGrid.Build(picker.gameObject, IconGrid.FindTemplateButton(Minimap.instance),
                index => { item.Icon = index; ClosePicker(); Refresh(); }, 46f, 0f);

            // The cell in effect is highlighted, the fallback icon when the row has none of its
            // own.
            int applied = item.Icon >= 0 ? item.Icon : item.FallbackIcon;
            for (int i = 0; i < cells.Count; i++)
            {
                if (cells[i] == null)
                    continue;
                IconGrid.SetCellSelected(cells[i], i == applied);

                // A small DEFAULT tag marks the cell a reset would choose.
                if (i == item.DefaultIcon)
                {
                    TextMeshProUGUI tag = Label(cells[i].transform.parent, "Default", 9f, Bronze, TextAlignmentOptions.Bottom, Vector2.zero, new Vector2(46f, 46f));
                    tag.text = "DEFAULT";
                    tag.fontStyle = FontStyles.Bold;
                }
            }
        }

        private static void ClosePicker()
        {
            // Every route that dismisses a colour picker passes through here, so the last chosen
            // colour is remembered once and a row with no colour records nothing.
            if (_colourItem != null && _colourItem.Colour != 0)
                ColourWheel.Remember(_colourItem.Colour);
            _colourItem = null;

            if (_picker != null)
                UnityEngine.Object.Destroy(_picker);
            _picker = null;
        }

        // The wheel, from the dot beside the row, applied on the row only and written
        // back when the menu closes with Done, like every other choice here.
        private static void OpenColour(Item item)
        {
            // ClosePicker clears _colourItem, so the item is set only afterwards.
            ClosePicker();
            _colourItem = item;

            RectTransform picker = Box(_panel, "ColourPicker", new Color(0.03f, 0.03f, 0.025f, 1f), new Vector2(286f, 212f));
            picker.pivot = picker.anchorMin = picker.anchorMax = new Vector2(1f, 1f);
            picker.anchoredPosition = new Vector2(-24f, -100f);
            _picker = picker.gameObject;
            picker.SetAsLastSibling();
            Edge(picker, true);

            TextMeshProUGUI title = Label(picker, "Title", 18f, Warm, TextAlignmentOptions.TopLeft, new Vector2(14f, -12f), new Vector2(188f, 26f));
            title.text = "Colour for " + item.Name;
            title.textWrappingMode = TextWrappingModes.NoWrap;
            title.overflowMode = TextOverflowModes.Ellipsis;
            Button(picker, "Close", new Vector2(-10f, -8f), 72f, true, ClosePickerAndRefresh, false).fontSize = 15f;

            // Each change on the wheel updates the row's colour at once. Show starts the wheel at
            // the row's current code.
            ColourWheel.Build(picker, -46f, code => { item.Colour = code; Refresh(); }).Show(item.Colour);
            // Gives the open row's ring its gold highlight straight away.
            Refresh();
        }

        private static void ClosePickerAndRefresh()
        {
            ClosePicker();
            Refresh();
        }

        private static void BuildTip()
        {
            _tip = NewTip(_root.transform, TipWidth, out _tipText);
        }

        // A box that follows the pointer.
        internal static RectTransform NewTip(Transform root, float width, out TextMeshProUGUI text)
        {
            // Anchored at the root centre with a top-left pivot, so anchoredPosition is the tip's
            // corner in root-local space. It starts hidden and takes no raycasts, so it never
            // blocks the rows it describes.
            RectTransform tip = Box(root, "Tip", new Color(0.02f, 0.02f, 0.015f, 0.96f), new Vector2(width, 10f));
            tip.GetComponent<Image>().raycastTarget = false;
            tip.anchorMin = tip.anchorMax = new Vector2(0.5f, 0.5f);
            tip.pivot = new Vector2(0f, 1f);
            Edge(tip, true);

            text = Label(tip, "Text", 16f, Warm, TextAlignmentOptions.TopLeft, new Vector2(14f, -12f), new Vector2(width - 28f, 10f));
            text.textWrappingMode = TextWrappingModes.Normal;
            tip.gameObject.SetActive(false);
            return tip;
        }

        // Text in the menu's bronze, for the names and labels in a tooltip.
        private static string Gold(string text)
        {
            // Wraps text in a colour tag for the menu's bronze.
            return "<color=#" + ColorUtility.ToHtmlStringRGB(Bronze) + ">" + text + "</color>";
        }

        /// <summary>
        /// Precedence: a row, then the new-colours switch, then a share choice. With a picker open
        /// none of these apply, so the tip hides.
        /// </summary>
        private static void UpdateTip()
        {
            if (_tip == null)
                return;

            Vector2 at = ZInput.pointerPosition;
            Item hovered = null;

            if (_picker == null)
            {
                foreach (var (rect, item) in RowRects)
                {
                    if (rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, at))
                    {
                        hovered = item;
                        break;
                    }
                }
            }

            // The page's own switches carry no settings row, so they speak for themselves here.
            string special = null;
            // Hit-tests the whole switch row, the check square's parent, not just the square.
            if (hovered == null && _picker == null && _newColoursBox != null &&
                RectTransformUtility.RectangleContainsScreenPoint((RectTransform)_newColoursBox.transform.parent, at))
                special = "<size=20>" + Gold("New default colours") + "</size>\nEach new pin takes the colour of the thing it marks: copper brown, a Fuling village orange, each berry its own. Only pins placed from now on; the button below paints the ones already on your map (never a pin you coloured yourself). Change any kind's colour with its coloured square on the next pages.";

            if (hovered == null && special == null && _picker == null)
            {
                foreach (var (mode, _, _, rect) in ShareRows)
                {
                    if (rect == null || !RectTransformUtility.RectangleContainsScreenPoint(rect, at))
                        continue;
                    // The hovered mode is looked up in ShareChoices to get its title and sentence.
                    var row = ShareChoices.First(c => c.Item1 == mode);
                    special = "<size=20>" + Gold(row.Item2) + "</size>\n" + row.Item3 +
                        (mode == Plugin.PinSharingMode.Everything ? "\n\n" + Gold("Default:") + " this one, as in the base game" : "");
                }
            }

            if (hovered == null && special == null)
            {
                _tip.gameObject.SetActive(false);
                return;
            }

            if (hovered != null) special = TipFor(hovered);
            ShowTip(special, at);
        }

        private static string TipFor(Item hovered)
        {
            // "On by default" comes from the switch's default value, not from what is saved now.
            bool on = hovered.Entry.DefaultValue is bool b && b;
            return $"<size=20>{Gold(hovered.Name)}</size>\n{hovered.Description}" +
                (hovered.Biomes != null ? $"\n\n{Gold("Found in:")} {hovered.Biomes}" : "\n") +
                $"\n{Gold("On by default:")} {(on ? "yes" : "no")}" +
                (hovered.ColourEntry != null
                    ? $"\n{Gold("Pin colour:")} {(hovered.Colour != 0 ? "#" + ColorUtility.ToHtmlStringRGB(PinStyles.FromCode(hovered.Colour)) : "none")}"
                    : "") +
                (hovered.OpacityEntry != null ? $"\n{Gold("Pin opacity:")} {hovered.Opacity}%" : "") +
                (hovered.IconEntry != null
                    ? "\n\n<size=14><alpha=#99>Click the icon to change it" +
                        (hovered.ColourEntry != null ? ", the square for its colour, the percentage for its opacity" : "") +
                        ".</size>"
                    : "");
        }

        private static void ShowTip(string text, Vector2 pointer)
        {
            PlaceTip(_tip, _tipText, (RectTransform)_root.transform, null, TipWidth, text, pointer);
        }

        /// <summary>
        /// Measures the wrapped text at the inner width (width minus 28 px), adds 26 px of padding,
        /// then sizes the label and box to fit.
        /// </summary>
        internal static void PlaceTip(RectTransform tip, TextMeshProUGUI label, RectTransform root, Camera camera, float width, string text, Vector2 pointer)
        {
            label.text = text;
            float height = label.GetPreferredValues(label.text, width - 28f, 0f).y + 26f;
            ((RectTransform)label.transform).sizeDelta = new Vector2(width - 28f, height);
            tip.sizeDelta = new Vector2(width, height);

            RectTransformUtility.ScreenPointToLocalPointInRectangle(root, pointer, camera, out Vector2 at);
            Vector2 half = root.rect.size * 0.5f;
            // Keeps the tip on screen. With a half size of (960, 540), a 340 px width and the
            // pointer at x = 800: min(824, 612) = 612, so the tip shifts left. A 100 px tip with
            // the pointer at y = -500 is pushed up to -432.
            tip.anchoredPosition = new Vector2(Mathf.Min(at.x + 24f, half.x - width - 8f), Mathf.Max(at.y - 8f, -half.y + height + 8f));
            // Brought to the front on every placement, so it draws over any picker opened later.
            tip.SetAsLastSibling();
            tip.gameObject.SetActive(true);
        }

        private static RectTransform Box(Transform parent, string name, Color color, Vector2 size)
        {
            // A bare coloured image with centred default anchors. Callers set anchors and position
            // as needed.
            var box = new GameObject(name, typeof(RectTransform), typeof(Image));
            box.transform.SetParent(parent, false);
            box.GetComponent<Image>().color = color;
            var rt = (RectTransform)box.transform;
            rt.sizeDelta = size;
            return rt;
        }

        private static void Edge(RectTransform panel, bool top)
        {
            // A 3 px bronze strip stretched across the top or bottom edge.
            RectTransform rail = Box(panel, "Rail", Bronze, new Vector2(0f, 3f));
            rail.anchorMin = new Vector2(0f, top ? 1f : 0f);
            rail.anchorMax = new Vector2(1f, top ? 1f : 0f);
            rail.pivot = new Vector2(0.5f, top ? 1f : 0f);
            rail.anchoredPosition = Vector2.zero;
        }

        private static TextMeshProUGUI Label(Transform parent, string name, float size, Color color, TextAlignmentOptions align, Vector2 at, Vector2 box)
        {
            var obj = new GameObject(name, typeof(RectTransform));
            obj.transform.SetParent(parent, false);
            var rt = (RectTransform)obj.transform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.anchoredPosition = at;
            rt.sizeDelta = box;

            TextMeshProUGUI text = Fonts.AddLabel(obj);
            text.fontSize = size;
            text.color = color;
            text.alignment = align;
            // Labels take no raycasts, so clicks fall through to the row or button beneath. The
            // opacity label turns this back on to be clickable.
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Returns the label, not the button. Callers that need the button object use the label's
        /// parent. anchorLeft and top choose the corner that 'at' is measured from.
        /// </summary>
        private static TextMeshProUGUI Button(RectTransform panel, string text, Vector2 at, float width,
            bool top, UnityEngine.Events.UnityAction click, bool anchorLeft = false)
        {
            RectTransform rt = Box(panel, text, ButtonBack, new Vector2(width, 38f));
            float pivotX = anchorLeft ? 0f : 1f;
            float pivotY = top ? 1f : 0f;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(pivotX, pivotY);
            rt.anchoredPosition = at;

            Button hit = rt.gameObject.AddComponent<Button>();
            hit.transition = Selectable.Transition.None;
            hit.onClick.AddListener(click);

            rt.gameObject.AddComponent<HoverFx>().Bind(rt.GetComponent<Image>(), ButtonBack, ButtonHover, 1.05f);
            IconGrid.SlotSounds(rt.gameObject);

            // A warm rail under the label, so the bar reads as a button and not a box
            RectTransform rail = Box(rt, "Line", Bronze, new Vector2(0f, 2f));
            rail.anchorMin = new Vector2(0f, 0f);
            rail.anchorMax = new Vector2(1f, 0f);
            rail.pivot = new Vector2(0.5f, 0f);
            rail.anchoredPosition = Vector2.zero;

            TextMeshProUGUI label = Label(rt, "Text", 18f, Warm, TextAlignmentOptions.Center, Vector2.zero, new Vector2(width, 38f));
            label.text = text;
            return label;
        }
    }
}
