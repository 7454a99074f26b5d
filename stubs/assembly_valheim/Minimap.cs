// Stands in for the game's own assembly (assembly_valheim): the map, with the large map's UI on a
// screen-space canvas, its pins, zoom, clicks and location pins.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, None = 8, Boss, Ping = 12 }

    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public class PinNameData
    {
        public TMP_Text PinNameText;
        public RectTransform PinNameRectTransform;
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
        public float m_worldSize;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public static Minimap instance;

    public MapMode m_mode;
    public float m_minZoom = 0.01f, m_maxZoom = 1f;
    // The world texture: 2048 pixels of 12 m, the world's origin in its middle.
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f;
    public float m_pinSizeLarge = 32f;
    public GameObject m_largeRoot;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootLarge;
    public TMP_InputField m_nameInput;
    public List<SpriteData> m_icons = new List<SpriteData>();

    private float m_largeZoom = 0.1f;
    private Vector3 m_mapOffset;
    private bool m_pinUpdateRequired;
    private PinType m_selectedType = PinType.Icon0;
#pragma warning disable CS0414 // the plug-in reads these by reflection
    private bool m_dragView;
    private PinData m_namePin;
#pragma warning restore CS0414
    private float m_updateLocationsTimer;
    private readonly List<PinData> m_pins = new List<PinData>();
    private readonly Dictionary<Vector3, PinData> m_locationPins = new Dictionary<Vector3, PinData>();

    public float LargeZoom
    {
        get => m_largeZoom;
        set => m_largeZoom = Mathf.Clamp(value, m_minZoom, m_maxZoom);
    }

    // Metres round the pointer within which a click takes a pin: half an icon at this zoom.
    private float PinInteractRadius => m_pinSizeLarge * 0.5f / m_mapImageLarge.rectTransform.rect.height * m_largeZoom * WorldSize;

    private float WorldSize => m_textureSize * m_pixelSize;

    /// <summary>For the host: the live pins, as the game keeps them.</summary>
    public List<PinData> HostPins() => m_pins;

    private void Awake()
    {
        instance = this;
        foreach (PinType type in System.Enum.GetValues(typeof(PinType)))
        {
            if (type != PinType.None)
            {
                m_icons.Add(new SpriteData { m_name = type, m_icon = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f)) });
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        GameObject canvas = new GameObject("MapCanvas", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
        canvas.transform.SetParent(transform, false);
        canvas.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        m_largeRoot = Ui("large", canvas.transform).gameObject;
        m_mapImageLarge = Ui("map", m_largeRoot.transform, typeof(RawImage)).GetComponent<RawImage>();
        m_mapImageLarge.gameObject.AddComponent<MapInput>().m_map = this;
        m_pinRootLarge = Ui("pins", m_mapImageLarge.transform);

        // The key-hint strip along the bottom: a key cap and a label per hint.
        RectTransform strip = Ui("KeyHints", m_largeRoot.transform);
        strip.anchorMax = new Vector2(1f, 0f);
        strip.offsetMin = new Vector2(0f, 10f);
        strip.offsetMax = new Vector2(0f, 50f);
        RectTransform hints = Ui("keyboard_hints", strip, typeof(HorizontalLayoutGroup));
        hints.GetComponent<HorizontalLayoutGroup>().spacing = 26f;
        foreach (string[] hint in new[] { new[] { "PingPanel", "Ping" }, new[] { "AddPin", "Add Pin" } })
        {
            RectTransform entry = Ui(hint[0], hints, typeof(HorizontalLayoutGroup));
            entry.GetComponent<HorizontalLayoutGroup>().spacing = 4f;
            Ui("keyboard_hint", entry, typeof(Image), typeof(LayoutElement)).GetComponent<LayoutElement>().preferredWidth = 30f;
            TextMeshProUGUI label = Ui("Label", entry, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            label.text = hint[1];
            label.fontSize = 18f;
        }

        // The name field and the game's own pin-type buttons, top left.
        RectTransform name = Top(Ui("NameInput", m_largeRoot.transform, typeof(Image), typeof(TMP_InputField)), 320f, 300f);
        m_nameInput = name.GetComponent<TMP_InputField>();
        m_nameInput.textComponent = Ui("Text", name, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        RectTransform panel = Top(Ui("IconPanel", m_largeRoot.transform, typeof(HorizontalLayoutGroup)), 20f, 5f * 44f);
        foreach (PinType type in new[] { PinType.Icon0, PinType.Icon1, PinType.Icon2, PinType.Icon3, PinType.Icon4 })
        {
            RectTransform button = Ui(type.ToString(), panel, typeof(Image), typeof(Button));
            button.GetComponent<Image>().sprite = GetSprite(type);
            button.GetComponent<Button>().onClick.AddListener(() => SelectIcon(type));
        }
        SetMapMode(MapMode.Small);
    }

    private static RectTransform Ui(string name, Transform parent, params System.Type[] parts)
    {
        GameObject go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(parts).ToArray());
        go.transform.SetParent(parent, false);
        RectTransform rect = (RectTransform)go.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        return rect;
    }

    private static RectTransform Top(RectTransform rect, float x, float width)
    {
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(width, 40f);
        rect.anchoredPosition = new Vector2(x, -20f);
        return rect;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        // The large map is toggled by the M key itself here, while the game reads its own
        // rebindable map button.
        if (ZInput.GetKeyDown(KeyCode.M) && !InTextInput())
        {
            SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        }
        UpdateMap(player, Time.deltaTime, !InTextInput());
        UpdatePins();
        UpdateLocationPins(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode)
    {
        if (mode == m_mode)
        {
            return;
        }
        // The large map opens centred on the player.
        if (mode == MapMode.Large)
        {
            m_mapOffset = Vector3.zero;
        }
        m_mode = mode;
        m_largeRoot.SetActive(mode == MapMode.Large);
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InTextInput() => IsOpen() && instance.m_nameInput.isFocused;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMap(Player player, float dt, bool takeInput)
    {
        if (m_mode == MapMode.Large && takeInput)
        {
            float scroll = ZInput.GetMouseScrollWheel();
            if (scroll != 0f)
            {
                // A notch in shows a tenth less of the world, a notch out a tenth more.
                LargeZoom = m_largeZoom * (1f - scroll * 0.1f);
            }
        }
        Rect rect = m_mapImageLarge.rectTransform.rect;
        float aspect = rect.width / rect.height;
        Vector3 centre = player.transform.position + m_mapOffset;
        float u = centre.x / WorldSize + 0.5f, v = centre.z / WorldSize + 0.5f;
        m_mapImageLarge.uvRect = new Rect(u - m_largeZoom * aspect * 0.5f, v - m_largeZoom * 0.5f, m_largeZoom * aspect, m_largeZoom);
    }

    // A world point in the map image's own space, whose origin is the image's middle.
    private Vector2 MapLocal(Vector3 pos)
    {
        Rect uv = m_mapImageLarge.uvRect;
        Rect rect = m_mapImageLarge.rectTransform.rect;
        return new Vector2((pos.x / WorldSize + 0.5f - uv.center.x) / uv.width * rect.width,
            (pos.z / WorldSize + 0.5f - uv.center.y) / uv.height * rect.height);
    }

    /// <summary>For the host: the screen pixel showing a world point on the large map.</summary>
    public Vector3 WorldToScreenPoint(Vector3 pos) => m_mapImageLarge.rectTransform.TransformPoint(MapLocal(pos));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 ScreenToWorldPoint(Vector3 screenPos)
    {
        RectTransform image = m_mapImageLarge.rectTransform;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(image, screenPos, null, out Vector2 local);
        Rect uv = m_mapImageLarge.uvRect;
        float u = uv.x + (local.x - image.rect.x) / image.rect.width * uv.width;
        float v = uv.y + (local.y - image.rect.y) / image.rect.height * uv.height;
        return new Vector3((u - 0.5f) * WorldSize, 0f, (v - 0.5f) * WorldSize);
    }

    // Every pin in view gets its icon and name laid out and shown again each frame; sprites and name
    // texts are set when a pin's elements are made and again after m_pinUpdateRequired. A pin
    // outside the view loses its elements, and gets new ones when it comes back.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePins()
    {
        bool refresh = m_pinUpdateRequired;
        m_pinUpdateRequired = false;
        Rect rect = m_mapImageLarge.rectTransform.rect;
        foreach (PinData pin in m_pins)
        {
            Vector2 at = MapLocal(pin.m_pos);
            if (Mathf.Abs(at.x) > rect.width * 0.5f || Mathf.Abs(at.y) > rect.height * 0.5f)
            {
                DestroyMarker(pin);
                continue;
            }
            bool made = pin.m_uiElement == null;
            if (made)
            {
                RectTransform icon = Ui("pin", m_pinRootLarge, typeof(Image));
                icon.anchorMin = icon.anchorMax = new Vector2(0.5f, 0.5f);
                icon.sizeDelta = new Vector2(m_pinSizeLarge, m_pinSizeLarge);
                pin.m_uiElement = icon;
                pin.m_iconElement = icon.GetComponent<Image>();
                pin.m_iconElement.raycastTarget = false;
                RectTransform label = Ui("name", m_pinRootLarge, typeof(TextMeshProUGUI));
                label.anchorMin = label.anchorMax = new Vector2(0.5f, 0.5f);
                label.sizeDelta = new Vector2(200f, 24f);
                TextMeshProUGUI text = label.GetComponent<TextMeshProUGUI>();
                text.fontSize = 16f;
                text.alignment = TextAlignmentOptions.Center;
                text.raycastTarget = false;
                pin.m_NamePinData = new PinNameData { PinNameText = text, PinNameRectTransform = label };
            }
            if (made || refresh)
            {
                pin.m_iconElement.sprite = GetSprite(pin.m_type) ?? pin.m_icon;
                pin.m_NamePinData.PinNameText.text = Localization.instance.Localize(pin.m_name ?? "");
            }
            pin.m_uiElement.anchoredPosition = at;
            pin.m_uiElement.localScale = Vector3.one;
            pin.m_uiElement.gameObject.SetActive(true);
            pin.m_iconElement.color = pin.m_checked ? new Color(0.5f, 0.5f, 0.5f, 1f) : Color.white;
            pin.m_NamePinData.PinNameRectTransform.anchoredPosition = at + new Vector2(0f, -m_pinSizeLarge * 0.5f - 12f);
            pin.m_NamePinData.PinNameRectTransform.gameObject.SetActive(!string.IsNullOrEmpty(pin.m_name));
        }
    }

    private Sprite GetSprite(PinType type) => m_icons.Find(icon => icon.m_name == type)?.m_icon;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        PinData pin = new PinData { m_name = name, m_type = type, m_icon = GetSprite(type), m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (m_pins.Remove(pin))
        {
            DestroyMarker(pin);
        }
        m_pinUpdateRequired = true;
    }

    private static void DestroyMarker(PinData pin)
    {
        if (pin.m_uiElement != null)
        {
            Destroy(pin.m_uiElement.gameObject);
            Destroy(pin.m_NamePinData.PinNameRectTransform.gameObject);
        }
        pin.m_uiElement = null;
        pin.m_iconElement = null;
        pin.m_NamePinData = null;
    }

    public PinData GetClosestPin(Vector3 pos, float radius, bool mustBeVisible = true)
    {
        PinData best = null;
        foreach (PinData pin in m_pins)
        {
            float distance = Utils.DistanceXZ(pos, pin.m_pos);
            if (distance < radius && (!mustBeVisible || pin.m_uiElement != null && pin.m_uiElement.gameObject.activeInHierarchy))
            {
                radius = distance;
                best = pin;
            }
        }
        return best;
    }

    // A click on a pin crosses it out or back; elsewhere it puts down a pin of the selected type,
    // named from the name field.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
        Vector3 pos = ScreenToWorldPoint(ZInput.pointerPosition);
        PinData pin = GetClosestPin(pos, PinInteractRadius, true);
        if (pin != null)
        {
            pin.m_checked = !pin.m_checked;
            return;
        }
        // In this stub any single left click away from a pin puts a pin down at once, named from
        // whatever the field holds; in the game a single click only crosses pins out, and a pin is
        // added on a double click, which opens the name field for it.
        m_namePin = AddPin(pos, m_selectedType, m_nameInput.text, true, false, 0L);
        m_nameInput.text = "";
    }

    public void OnMapRightClick() => RemovePinUnderPointer();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePinUnderPointer()
    {
        HidePinTextInput(false);
        PinData pin = GetClosestPin(ScreenToWorldPoint(ZInput.pointerPosition), PinInteractRadius, true);
        if (pin != null)
        {
            RemovePin(pin);
        }
    }

    public void HidePinTextInput(bool delayTextInput = false)
    {
        m_namePin = null;
        m_nameInput.DeactivateInputField();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectIcon(PinType type)
    {
        m_selectedType = type;
    }

    /// <summary>What the cartography table carries: one "name;type;x;z" line per saved pin.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public byte[] GetSharedMapData()
    {
        // Only saved pins leave here, as text lines in UTF-8; the data the game shares through the
        // cartography table also carries the explored parts of the map and is not in this text
        // form.
        return Encoding.UTF8.GetBytes(string.Join("\n", m_pins.Where(pin => pin.m_save).Select(pin =>
            string.Format(CultureInfo.InvariantCulture, "{0};{1};{2:F0};{3:F0}", pin.m_name, (int)pin.m_type, pin.m_pos.x, pin.m_pos.z))));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DiscoverLocation(Vector3 pos, PinType type, string name, bool showMap)
    {
        if (m_pins.Exists(pin => pin.m_name == name && Utils.DistanceXZ(pin.m_pos, pos) < 1f))
        {
            if (showMap)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_pin_exist", 0, null, false);
                ShowPointOnMap(pos);
            }
            return false;
        }
        AddPin(pos, type, name, true, false, 0L);
        Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "$msg_pin_added: " + name, 0, null, false);
        if (showMap)
        {
            ShowPointOnMap(pos);
        }
        return true;
    }

    public void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        m_mapOffset = point - (Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero);
        m_mapOffset.y = 0f;
    }

    // Every 5 s the locations that show an icon get a pin each, and pins of locations gone go.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLocationPins(float dt)
    {
        m_updateLocationsTimer -= dt;
        if (m_updateLocationsTimer > 0f || ZoneSystem.instance == null)
        {
            return;
        }
        m_updateLocationsTimer = 5f;
        HashSet<Vector3> icons = new HashSet<Vector3>(ZoneSystem.instance.GetLocationList()
            .Where(location => location.m_location.m_iconAlways).Select(location => location.m_position));
        foreach (Vector3 pos in icons)
        {
            if (!m_locationPins.ContainsKey(pos))
            {
                m_locationPins[pos] = AddPin(pos, PinType.Boss, "", false, false, 0L);
            }
        }
        foreach (Vector3 pos in m_locationPins.Keys.Where(pos => !icons.Contains(pos)).ToList())
        {
            RemovePin(m_locationPins[pos]);
            m_locationPins.Remove(pos);
        }
    }

    // Clicks and drags on the large map image.
    private class MapInput : MonoBehaviour, IPointerClickHandler, IDragHandler, IEndDragHandler
    {
        public Minimap m_map;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                m_map.OnMapLeftClick();
            }
            else if (eventData.button == PointerEventData.InputButton.Right)
            {
                m_map.OnMapRightClick();
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            Rect uv = m_map.m_mapImageLarge.uvRect;
            Rect rect = m_map.m_mapImageLarge.rectTransform.rect;
            m_map.m_dragView = true;
            m_map.m_mapOffset -= new Vector3(eventData.delta.x / rect.width * uv.width, 0f, eventData.delta.y / rect.height * uv.height) * m_map.WorldSize;
        }

        public void OnEndDrag(PointerEventData eventData) => m_map.m_dragView = false;
    }
}
