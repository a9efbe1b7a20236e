/*
 * Holds the build menu's current search text and filter toggles.
 */
namespace AAABuildMenu;

public class PieceFilterState {
    public string SearchTerm { get; set; } = "";
    public bool ShowOnlyCraftable { get; set; }
    public bool ShowMissingMaterials { get; set; }
    public bool ShowFavoritesOnly { get; set; }
    public bool ShowRecentOnly { get; set; }
    public bool ShowAll { get; set; }

    /// <summary>
    /// True when the search text is non-empty or any toggle is set; ShowAll alone also counts as
    /// filtered.
    /// </summary>
    public bool IsFiltered() {
      return !string.IsNullOrEmpty(SearchTerm) ||
          ShowOnlyCraftable ||
          ShowMissingMaterials ||
          ShowFavoritesOnly ||
          ShowRecentOnly ||
          ShowAll;
    }
}
