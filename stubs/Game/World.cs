// Stand-in for the game's classes: a plain replacement for the game's pieces, items, player, build
// tables and prefab registry, with only the members that the mod and the host example call. Every
// member is public, as in the publicized game assembly the mod is written against. It is not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture, Max }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public string m_name = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_isUpgrade;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = Array.Empty<Requirement>();
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = Array.Empty<Sprite>();
        }

        public SharedData m_shared = new();
        public int m_stack = 1;
    }

    public ItemData m_itemData = new();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public void AddItem(ItemDrop item, int amount)
    {
        var stack = m_inventory.Find(i => i.m_shared == item.m_itemData.m_shared);
        if (stack == null) m_inventory.Add(new ItemDrop.ItemData { m_shared = item.m_itemData.m_shared, m_stack = amount });
        else stack.m_stack += amount;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
    }
}

/// <summary>A tool's build pieces, listed per category in the game's grid of 15 columns.</summary>
public class PieceTable
{
    public const int GridWidth = 15;

    public List<GameObject> m_pieces = new();
    public List<Piece.PieceCategory> m_categories = new();
    public List<List<Piece>> m_availablePieces = new();
    public Vector2Int[] m_selectedPiece = new Vector2Int[(int)Piece.PieceCategory.Max];
    public Piece.PieceCategory m_selectedCategory;

    /// <summary>Fills one list per category value with the table's pieces of that category.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(Player player)
    {
        m_availablePieces.Clear();
        for (int i = 0; i < (int)Piece.PieceCategory.Max; i++) m_availablePieces.Add(new List<Piece>());
        foreach (var go in m_pieces)
        {
            Piece piece = go.GetComponent<Piece>();
            if (piece != null && m_categories.Contains(piece.m_category))
                m_availablePieces[(int)piece.m_category].Add(piece);
        }
    }

    public Piece.PieceCategory GetSelectedCategory() => m_selectedCategory;
    public void SetCategory(int index) => m_selectedCategory = m_categories[index];
    public Vector2Int GetSelectedIndex() => m_selectedPiece[(int)m_selectedCategory];
    public void SetSelected(Vector2Int p) => m_selectedPiece[(int)m_selectedCategory] = p;
    public Piece GetSelectedPiece() => GetPiece(m_selectedCategory, GetSelectedIndex());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Piece GetPiece(Piece.PieceCategory category, Vector2Int p)
    {
        if ((int)category >= m_availablePieces.Count) return null;
        List<Piece> pieces = m_availablePieces[(int)category];
        int index = p.y * GridWidth + p.x;
        return p.x < 0 || p.x >= GridWidth || index < 0 || index >= pieces.Count ? null : pieces[index];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetPieceIndex(Piece p, out Vector2Int index, out int category)
    {
        for (int i = 0; i < m_availablePieces.Count; i++)
        {
            int j = m_availablePieces[i].IndexOf(p);
            if (j < 0) continue;
            index = new Vector2Int(j % GridWidth, j / GridWidth);
            category = m_categories.IndexOf(p.m_category);
            return true;
        }
        index = Vector2Int.zero;
        category = -1;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void RightPiece() => Move(1, 0);
    [MethodImpl(MethodImplOptions.NoInlining)] public void LeftPiece() => Move(-1, 0);
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpPiece() => Move(0, -1);
    [MethodImpl(MethodImplOptions.NoInlining)] public void DownPiece() => Move(0, 1);

    // The game's own navigation: wraps around the 15 columns and the rows that hold pieces.
    private void Move(int dx, int dy)
    {
        int count = m_availablePieces[(int)m_selectedCategory].Count;
        if (count <= 1) return;
        int rows = (count + GridWidth - 1) / GridWidth;
        Vector2Int sel = GetSelectedIndex();
        sel.x = (sel.x + dx + GridWidth) % GridWidth;
        sel.y = (sel.y + dy + rows) % rows;
        SetSelected(sel);
    }
}

public class Player : MonoBehaviour
{
    public enum RequirementMode { CanBuild }

    public static Player m_localPlayer;

    public string m_name = "";
    public PieceTable m_buildPieces;
    public GameObject m_placementGhost;
    public Inventory m_inventory = new();

    public string GetPlayerName() => m_name;
    public Inventory GetInventory() => m_inventory;

    public void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        m_buildPieces?.UpdateAvailable(this);
        SetupPlacementGhost();
    }

    public List<Piece> GetBuildPieces() =>
        m_buildPieces?.m_availablePieces.ElementAtOrDefault((int)m_buildPieces.GetSelectedCategory());

    public Piece GetPiece(Vector2Int p) => m_buildPieces?.GetPiece(m_buildPieces.GetSelectedCategory(), p);
    public Piece GetSelectedPiece() => m_buildPieces?.GetSelectedPiece();

    public bool HaveRequirements(Piece piece, RequirementMode mode) =>
        piece.m_resources.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);

    /// <summary>The ghost stands for the selected piece where it would be placed.</summary>
    public void SetupPlacementGhost()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        Piece piece = GetSelectedPiece();
        m_placementGhost = piece != null ? new GameObject(Utils.GetPrefabName(piece.gameObject) + "_ghost") : null;
    }

    /// <summary>Places the piece and takes its resources; the caller has checked that they are at hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        foreach (var r in piece.m_resources.Where(r => r.m_resItem != null))
            m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        return true;
    }
}

public class ZNetScene
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
}

public static class Utils
{
    /// <summary>The prefab's name: an instance's name without its "(Clone)" suffix.</summary>
    public static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public class Game
{
    public static Game instance = new();

    /// <summary>The game saves its world and quits; this stand-in keeps no world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown() { }
}

/// <summary>The game's own menus (pause, settings); none is ever open in this stand-in.</summary>
public static class Menu
{
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool IsVisible() => false;
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool IsActive() => false;
}

public static class ZInput
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

public class EffectList
{
    /// <summary>Sound and particles are not played in this stand-in.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) =>
        Array.Empty<GameObject>();
}

public class Localization
{
    public static Localization instance { get; } = new();
    public static event Action OnLanguageChange;

    private readonly Dictionary<string, Dictionary<string, string>> _words = new();
    public string m_language = "English";

    /// <summary>Adds a word to a language's table, the current language's by default.</summary>
    public void AddWord(string key, string word, string language = null)
    {
        language ??= m_language;
        if (!_words.TryGetValue(language, out var table)) _words[language] = table = new Dictionary<string, string>();
        table[key] = word;
    }

    public void SetLanguage(string language)
    {
        m_language = language;
        OnLanguageChange?.Invoke();
    }

    /// <summary>Replaces each $token by its word in the current language, else in English.</summary>
    public string Localize(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\$(\w+)", m => Word(m_language, m.Groups[1].Value) ?? Word("English", m.Groups[1].Value) ?? m.Value);

    private string Word(string language, string key) =>
        _words.TryGetValue(language, out var table) && table.TryGetValue(key, out var word) ? word : null;
}
