using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NormeNia
{
    /// <summary>
    /// When pins have been grouped, opening one puts the rest round it so the
    /// individual pins can be chosen.
    ///
    /// Members are taken from <see cref="Clusters"/> rather than recomputed, so
    /// what the minimap shows and what clicking the group expands to are the same.
    /// The spread closes when the leader moves or the zoom changes.
    /// </summary>
    internal static class ClusterSpiderfy
    {
        /// <summary>
        /// Pooled objects stay parented under _root; each open reuses the first entries and hides
        /// the rest, so Spread and Legs always grow together and keep the same length.
        /// </summary>
        private static readonly List<GameObject> Spread = new List<GameObject>();
        private static readonly List<GameObject> Legs = new List<GameObject>();
        /// <summary>
        /// Only the spots of the current open, so a click elsewhere closes the spread while a click
        /// on a spot reaches its button.
        /// </summary>
        private static readonly List<RectTransform> Hit = new List<RectTransform>();
        private static GameObject _root;
        /// <summary>
        /// Null whenever the spread is closed; Tick also reads the open state from the root's
        /// active flag.
        /// </summary>
        private static Minimap.PinData _leader;
        private static Vector2 _centre;
        private static float _zoom;

        public static bool IsOpen => _root != null && _root.activeSelf;

        /// <summary>Spiderfying a cluster of forty pins would blot out the whole map,
        /// so groups larger than the configured limit are not spread.</summary>
        public static bool Wants(int members)
        {
            // A group exactly at the configured limit is still spread.
            return Plugin.EnableClusterSpiderfy.Value && members <= Plugin.SpiderfyMaxPins.Value;
        }

        /// <summary>Spiders the group out round its leader so the pins behind can
        /// be reached. Does nothing when the pin is not part of a group or has no
        /// icon.</summary>
        public static void Open(Minimap map, Minimap.PinData leader)
        {
            IReadOnlyList<Minimap.PinData> group = Clusters.GroupOf(leader);
            Image icon = leader?.m_iconElement;
            if (group == null || icon == null) { return; }

            // Hides the previous spread and clears its leader before this one is laid out, so only
            // one group is ever open.
            Close();

            Transform panel = icon.transform.parent;
            // The pins live under the map panel's transform; if the icon now sits under another
            // panel, the old root and every pooled child are destroyed together, so the pools must
            // be emptied to match.
            if (_root == null || _root.transform.parent != panel)
            {
                if (_root != null) { UnityEngine.Object.Destroy(_root); }
                _root = new GameObject("LanrorioPins_Spiderfy", typeof(RectTransform));
                _root.transform.SetParent(panel, false);
                Spread.Clear();
                Legs.Clear();
            }
            _root.SetActive(true);
            // Last sibling draws the spread above the map's own pins.
            _root.transform.SetAsLastSibling();

            _leader = leader;
            _zoom = map.LargeZoom;
            // Saved so Tick can tell when the leader has moved away from where the ring was laid
            // out.
            _centre = icon.rectTransform.localPosition;
            Hit.Clear();
            // On-screen pin width, for example a 32 wide icon at scale 1 gives 32.
            float pin = icon.rectTransform.rect.width * icon.rectTransform.localScale.x;

            // The ring must be large enough to fit the whole group.
            float radius = Mathf.Max(pin * 2.4f, group.Count * pin * 1.6f / (Mathf.PI * 2f));
            for (int i = 0; i < group.Count; i++)
            {
                Minimap.PinData pinData = group[i];
                // Starts at −90°, straight below the centre in UI space, and steps
                // counter-clockwise by 360° / count.
                float angle = (Mathf.PI * 2f) * i / group.Count - Mathf.PI / 2f;
                Vector2 at = _centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                // A member without an icon has its leg drawn back to the centre.
                Vector2 actual = pinData.m_iconElement != null ? (Vector2)pinData.m_iconElement.rectTransform.localPosition : _centre;

                RectTransform line = Get(Legs, "Leg", i, typeof(Image));
                Vector2 span = actual - at;
                line.anchorMin = line.anchorMax = new Vector2(0.5f, 0.5f);
                // Left-edge pivot: the leg grows from the ring slot towards the member's real
                // position, and its length is the span's magnitude.
                line.pivot = new Vector2(0f, 0.5f);
                line.localPosition = at;
                line.sizeDelta = new Vector2(span.magnitude, 2f);
                line.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(span.y, span.x) * Mathf.Rad2Deg);
                Image leg = line.GetComponent<Image>();
                leg.color = new Color(0.78f, 0.58f, 0.32f, 0.8f);
                // Legs never take clicks, so they cannot hide a spot under them.
                leg.raycastTarget = false;

                RectTransform spot = Get(Spread, "Pin", i, typeof(Image), typeof(Button));
                spot.anchorMin = spot.anchorMax = new Vector2(0.5f, 0.5f);
                spot.pivot = new Vector2(0.5f, 0.5f);
                spot.localPosition = at;
                spot.localScale = Vector3.one;
                spot.sizeDelta = new Vector2(pin * 1.4f, pin * 1.4f);
                Image disc = spot.GetComponent<Image>();
                disc.sprite = IconGrid.Disc();
                disc.color = new Color(0.07f, 0.06f, 0.05f, 0.92f);
                disc.raycastTarget = true;

                // The icon child is built once per pooled spot and then only has its sprite and
                // colour replaced.
                Transform content = spot.Find("Icon");
                if (content == null)
                {
                    GameObject iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
                    iconGo.transform.SetParent(spot, false);
                    RectTransform iconRt = (RectTransform)iconGo.transform;
                    iconRt.anchorMin = iconRt.anchorMax = new Vector2(0.5f, 0.5f);
                    iconRt.sizeDelta = new Vector2(pin, pin);
                    iconGo.GetComponent<Image>().raycastTarget = false;
                    iconGo.GetComponent<Image>().preserveAspect = true;
                    content = iconGo.transform;
                }
                Image image = content.GetComponent<Image>();
                image.sprite = pinData.m_iconElement != null ? pinData.m_iconElement.sprite : pinData.m_icon;
                image.color = pinData.m_iconElement != null ? pinData.m_iconElement.color : Color.white;

                Button button = spot.GetComponent<Button>();
                button.targetGraphic = disc;
                // Pooled buttons keep listeners from earlier opens; without clearing, one click
                // would fire every group it ever showed.
                button.onClick.RemoveAllListeners();
                // pinData and group are declared inside the loop, so each listener keeps its own
                // member.
                button.onClick.AddListener(() =>
                {
                    Close();
                    ClusterInspector.FocusSeparated(map, pinData, group);
                });
                Hit.Add(spot);
            }
            // Surplus spheres left over from an earlier, larger group.
            for (int i = group.Count; i < Spread.Count; i++)
            {
                Spread[i].SetActive(false);
                Legs[i].SetActive(false);
            }

            // Lines go beneath the spheres.
            for (int i = 0; i < group.Count; i++) { Legs[i].transform.SetAsLastSibling(); }
            for (int i = 0; i < group.Count; i++) { Spread[i].transform.SetAsLastSibling(); }

            // The popup and the spread are not shown together.
            ClusterPopup.Hide();
        }

        /// <summary>Puts it away without remembering anything.</summary>
        public static void Close()
        {
            if (_root != null && _root.activeSelf) { _root.SetActive(false); }
            _leader = null;
        }

        /// <summary>Call from the map's own update so it closes when the map does.</summary>
        public static void Tick(Minimap map)
        {
            if (!IsOpen) { return; }
            // Closes when the leader's icon is gone, has moved more than 2 units (squared distance
            // over 4), or the zoom has changed by more than 0.5 %.
            if (_leader?.m_iconElement == null
                || ((Vector2)_leader.m_iconElement.rectTransform.localPosition - _centre).sqrMagnitude > 4f
                || Mathf.Abs(map.LargeZoom / _zoom - 1f) > 0.005f)
            {
                Close();
                return;
            }
            // Only a fresh press outside every spot closes it; presses on a spot are left to its
            // button.
            if (ZInput.GetMouseButtonDown(0) && !Over()) { Close(); }
        }

        /// <summary>Whether the cursor is over one of the open spiderfied pins.</summary>
        private static bool Over()
        {
            foreach (RectTransform spot in Hit)
            {
                if (spot != null && RectTransformUtility.RectangleContainsScreenPoint(spot, ZInput.pointerPosition)) { return true; }
            }
            return false;
        }

        /// <summary>Keeps objects between opens so another one does not have to be
        /// built for this.</summary>
        private static RectTransform Get(List<GameObject> pool, string name, int i, params Type[] parts)
        {
            // Grows the pool up to index i. Needs _root to exist, since new objects are parented
            // under it.
            while (pool.Count <= i)
            {
                GameObject go = new GameObject(name, typeof(RectTransform));
                foreach (Type part in parts) { go.AddComponent(part); }
                go.transform.SetParent(_root.transform, false);
                pool.Add(go);
            }
            pool[i].SetActive(true);
            return (RectTransform)pool[i].transform;
        }
    }

    /// <summary>Leaving the large map closes any open spread.</summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode))]
    internal static class Patch_Minimap_SetMapMode_Spiderfy
    {
        /// <summary>
        /// Runs after every mode change; any mode other than the large map closes the spread.
        /// </summary>
        private static void Postfix(Minimap __instance) { if (__instance.m_mode != Minimap.MapMode.Large) { ClusterSpiderfy.Close(); } }
    }
}
