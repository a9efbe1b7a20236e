// Stand-in for the game's classes: a plain replacement for the game's HUD (its build menu, built in
// code under the screen's canvas), its key hints and the small UI components they use, with only the
// members that the mod and the host example call. It is not the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UITooltip : MonoBehaviour
{
    public string m_text = "";
    public GameObject m_tooltipPrefab;
}

public class UIInputHandler : MonoBehaviour, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler
{
    public Action<UIInputHandler> m_onLeftDown;
    public Action<UIInputHandler> m_onRightDown;
    public Action<UIInputHandler> m_onPointerEnter;
    public Action<UIInputHandler> m_onPointerExit;

    public void OnPointerDown(PointerEventData eventData) =>
        (eventData.button == PointerEventData.InputButton.Left ? m_onLeftDown : m_onRightDown)?.Invoke(this);
    public void OnPointerEnter(PointerEventData eventData) => m_onPointerEnter?.Invoke(this);
    public void OnPointerExit(PointerEventData eventData) => m_onPointerExit?.Invoke(this);
}

public class UIInputHint : MonoBehaviour
{
    public GameObject m_mouseKeyboardHint;
}

public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;
}

/// <summary>Keeps a text localized: it holds the text's $tokens and redoes them when the language changes.</summary>
public class Localize : MonoBehaviour
{
    private string _source;

    private void Awake()
    {
        _source = GetComponent<TMP_Text>().text;
        Refresh();
        Localization.OnLanguageChange += Refresh;
    }

    private void Refresh()
    {
        if (this == null) { Localization.OnLanguageChange -= Refresh; return; }
        GetComponent<TMP_Text>().text = Localization.instance.Localize(_source);
    }
}

public static class GameUI
{
    public static RectTransform Rect(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 pos, Vector2 size)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return rt;
    }

    public static RectTransform Stretch(Transform parent, string name) => Rect(parent, name, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

    // Makes an object's own rect fill its parent.
    public static void Fill(Transform transform)
    {
        var rt = (RectTransform)transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
    }

    public static TMP_Text Text(Transform parent, string name, string text, TMP_FontAsset font)
    {
        var label = Stretch(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.font = font;
        return label;
    }

    public static Sprite Blank(string name)
    {
        var sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(1f, 1f, 1f, 1f));
        sprite.name = name;
        return sprite;
    }
}

public class Hud : MonoBehaviour
{
    public class PieceIconData
    {
        public GameObject m_go;
        public Image m_icon;
        public GameObject m_marker;
        public GameObject m_upgrade;
        public UITooltip m_tooltip;
    }

    public static Hud instance;
    public static Color s_colorRedBlueZeroAlpha = new(1f, 0f, 1f, 0f);
    public static readonly Color s_colorMissing = new(1f, 0.45f, 0.45f, 1f);

    public GameObject m_rootObject;
    public GameObject m_pieceSelectionWindow;
    public RectTransform m_pieceListMask;
    public RectTransform m_pieceListRoot;
    public GameObject[] m_pieceCategoryTabs;
    public TMP_Text m_buildSelection;
    public GameObject m_pieceIconPrefab;
    public float m_pieceIconSpacing = 64f;
    public List<PieceIconData> m_pieceIcons = new();
    public EffectList m_selectItemEffect = new();
    public Piece m_hoveredPiece;
    public Piece.PieceCategory m_lastPieceCategory = Piece.PieceCategory.Max;

    /// <summary>Builds the build menu: a 1000×500 window, category tabs, and a list for a 15-wide grid of icons.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        GameUI.Fill(transform);
        var font = new TMP_FontAsset { name = "GameFont" };
        m_rootObject = GameUI.Stretch(transform, "root").gameObject;
        m_buildSelection = GameUI.Text(GameUI.Rect(m_rootObject.transform, "BuildSelection", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
            new Vector2(0f, 40f), new Vector2(400f, 30f)), "Text", "", font);

        var window = GameUI.Rect(m_rootObject.transform, "PieceSelection", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            Vector2.zero, new Vector2(1000f, 500f));
        m_pieceSelectionWindow = window.gameObject;
        m_pieceSelectionWindow.SetActive(false);
        window.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.8f);

        var tabSprite = GameUI.Blank("tab_bkg");
        var sfx = new GameObject("sfx_gui_button");
        var tabs = new List<GameObject>();
        for (int i = 0; i < (int)Piece.PieceCategory.Max; i++)
        {
            var tab = GameUI.Rect(window, "Tab" + i, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(90f + i * 170f, -25f), new Vector2(160f, 34f));
            tab.gameObject.AddComponent<Image>().sprite = tabSprite;
            int category = i;
            tab.gameObject.AddComponent<Button>().onClick.AddListener(() => {
                if (Player.m_localPlayer?.m_buildPieces is not PieceTable table) return;
                table.SetCategory(category);
                table.UpdateAvailable(Player.m_localPlayer); // the game rebuilds the available pieces on a switch
            });
            tab.gameObject.AddComponent<ButtonSfx>().m_sfxPrefab = sfx;
            GameUI.Text(tab, "Text", "$piece_category_" + ((Piece.PieceCategory)i).ToString().ToLowerInvariant(), font)
                .gameObject.AddComponent<Localize>();
            tabs.Add(tab.gameObject);
        }
        m_pieceCategoryTabs = tabs.ToArray();

        // The grid: 15 cells of 64 fill the list's 960 width.
        m_pieceListMask = GameUI.Stretch(window, "PieceList");
        m_pieceListMask.offsetMin = new Vector2(20f, 20f);
        m_pieceListMask.offsetMax = new Vector2(-20f, -60f);
        m_pieceListRoot = GameUI.Rect(m_pieceListMask, "Root", new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
            new Vector2(PieceTable.GridWidth * m_pieceIconSpacing, 2 * m_pieceIconSpacing));
        m_pieceListRoot.pivot = new Vector2(0f, 1f);

        var tooltip = new GameObject("Tooltip");
        m_pieceIconPrefab = new GameObject("PieceIcon");
        var iconRect = (RectTransform)m_pieceIconPrefab.transform;
        iconRect.anchorMin = iconRect.anchorMax = iconRect.pivot = new Vector2(0f, 1f);
        iconRect.sizeDelta = new Vector2(m_pieceIconSpacing, m_pieceIconSpacing);
        m_pieceIconPrefab.AddComponent<UITooltip>().m_tooltipPrefab = tooltip;
        m_pieceIconPrefab.AddComponent<UIInputHandler>();
        GameUI.Stretch(m_pieceIconPrefab.transform, "icon").gameObject.AddComponent<Image>();
        foreach (var marker in new[] { "selected", "upgrade" })
        {
            var go = GameUI.Stretch(m_pieceIconPrefab.transform, marker).gameObject;
            go.AddComponent<Image>();
            go.SetActive(false);
        }
    }

    // An icon for one more piece, made from the prefab and wired to the piece handlers.
    private PieceIconData NewIcon()
    {
        GameObject go = Instantiate(m_pieceIconPrefab, m_pieceListRoot);
        var data = new PieceIconData
        {
            m_go = go,
            m_tooltip = go.GetComponent<UITooltip>(),
            m_icon = go.transform.Find("icon").GetComponent<Image>(),
            m_marker = go.transform.Find("selected").gameObject,
            m_upgrade = go.transform.Find("upgrade").gameObject,
        };
        data.m_icon.color = s_colorRedBlueZeroAlpha;
        var ih = go.GetComponent<UIInputHandler>();
        ih.m_onLeftDown += OnLeftClickPiece;
        ih.m_onRightDown += OnRightClickPiece;
        ih.m_onPointerEnter += OnHoverPiece;
        ih.m_onPointerExit += OnHoverPieceExit;
        return data;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Player.m_localPlayer != null) UpdateBuild(Player.m_localPlayer, false);
    }

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionWindow.activeSelf;

    public void TogglePieceSelection()
    {
        m_hoveredPiece = null;
        m_pieceSelectionWindow.SetActive(!m_pieceSelectionWindow.activeSelf);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBuild(Player player, bool forceUpdateAllBuildStatuses)
    {
        PieceTable table = player.m_buildPieces;
        if (table == null) return;
        if (IsPieceSelectionVisible())
            UpdatePieceList(player, table.GetSelectedIndex(), table.GetSelectedCategory(), forceUpdateAllBuildStatuses);
        Piece selected = player.GetSelectedPiece();
        m_buildSelection.text = selected != null ? Localization.instance.Localize(selected.m_name) : "";
    }

    /// <summary>The game's own list: the category's pieces in a grid of 15 columns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePieceList(Player player, Vector2Int selectedNr, Piece.PieceCategory category, bool updateAllBuildStatuses)
    {
        List<Piece> pieces = player.GetBuildPieces() ?? new List<Piece>();
        while (m_pieceIcons.Count < pieces.Count) m_pieceIcons.Add(NewIcon());
        for (int i = 0; i < m_pieceIcons.Count; i++)
        {
            PieceIconData data = m_pieceIcons[i];
            bool used = i < pieces.Count;
            data.m_go.SetActive(used);
            if (!used) continue;
            var x = i % PieceTable.GridWidth;
            var y = i / PieceTable.GridWidth;
            ((RectTransform)data.m_go.transform).anchoredPosition = new Vector2(x * m_pieceIconSpacing, -y * m_pieceIconSpacing);
            data.m_marker.SetActive(new Vector2Int(x, y) == selectedNr);
            data.m_icon.sprite = pieces[i].m_icon;
            data.m_tooltip.m_text = pieces[i].m_name;
            data.m_upgrade.SetActive(pieces[i].m_isUpgrade);
        }
        UpdatePieceBuildStatus(pieces, player);
        if (updateAllBuildStatuses || m_lastPieceCategory != category)
        {
            UpdatePieceBuildStatusAll(pieces, player);
            m_lastPieceCategory = category;
        }
    }

    /// <summary>Tints each icon: white when its piece can be built, red when materials are missing.</summary>
    public void UpdatePieceBuildStatus(List<Piece> pieces, Player player)
    {
        for (int i = 0; i < pieces.Count && i < m_pieceIcons.Count; i++) Tint(m_pieceIcons[i], pieces[i], player);
    }

    public void UpdatePieceBuildStatusAll(List<Piece> pieces, Player player) => UpdatePieceBuildStatus(pieces, player);

    private static void Tint(PieceIconData data, Piece piece, Player player) =>
        data.m_icon.color = player.HaveRequirements(piece, Player.RequirementMode.CanBuild) ? Color.white : s_colorMissing;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2Int GetSelectedGrid(UIInputHandler ih)
    {
        int i = m_pieceIcons.FindIndex(d => d.m_go == ih.gameObject);
        return i < 0 ? new Vector2Int(-1, -1) : new Vector2Int(i % PieceTable.GridWidth, i / PieceTable.GridWidth);
    }

    /// <summary>Selects the piece under the icon for placing and closes the selection.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLeftClickPiece(UIInputHandler ih)
    {
        Player player = Player.m_localPlayer;
        Vector2Int p = GetSelectedGrid(ih);
        if (player == null || player.GetPiece(p) == null) return;
        player.m_buildPieces.SetSelected(p);
        player.SetupPlacementGhost();
        m_selectItemEffect.Create(transform.position, Quaternion.identity);
        TogglePieceSelection();
    }

    /// <summary>The game's right-click on a piece does nothing in this stand-in.</summary>
    public void OnRightClickPiece(UIInputHandler ih) { }

    public void OnHoverPiece(UIInputHandler ih) => m_hoveredPiece = Player.m_localPlayer?.GetPiece(GetSelectedGrid(ih));

    public void OnHoverPieceExit(UIInputHandler ih) => m_hoveredPiece = null;
}

/// <summary>The hint bar; its build hints show while the player holds a building tool.</summary>
public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public GameObject m_buildHints;

    private void Awake()
    {
        instance = this;
        GameUI.Fill(transform);
        var font = System.Linq.Enumerable.FirstOrDefault(Resources.FindObjectsOfTypeAll<TMP_FontAsset>());
        m_buildHints = GameUI.Rect(transform, "BuildHints", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 100f), new Vector2(800f, 80f)).gameObject;
        var keyboard = GameUI.Rect(m_buildHints.transform, "Keyboard", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 17f), new Vector2(800f, 34f));
        keyboard.gameObject.AddComponent<HorizontalLayoutGroup>().spacing = 12f;
        m_buildHints.AddComponent<UIInputHint>().m_mouseKeyboardHint = keyboard.gameObject;
        HintItem(keyboard, "Place", "$hud_place", font, "Mouse-1");
        HintItem(keyboard, "Copy", "$hud_copy", font, "Ctrl", "Mouse-3");
    }

    // A hint item: one keycap "key_bkg/Key" per key (the second "key_bkg (1)"), then its "Text" label.
    private static void HintItem(Transform row, string name, string token, TMP_FontAsset font, params string[] keys)
    {
        var item = GameUI.Rect(row, name, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(160f, 34f));
        for (int i = 0; i < keys.Length; i++)
            GameUI.Text(GameUI.Stretch(item, i == 0 ? "key_bkg" : $"key_bkg ({i})"), "Key", keys[i], font);
        GameUI.Text(item, "Text", token, font).gameObject.AddComponent<Localize>();
    }

    private void Update() => UpdateHints();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHints()
    {
        Player player = Player.m_localPlayer;
        m_buildHints.SetActive(player != null && player.m_buildPieces != null);
    }
}
