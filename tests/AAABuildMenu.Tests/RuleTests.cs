/*
 * Checks the rules that the player-facing jobs rest on, calling the code directly. These cover
 * SearchQuery against every piece prefab, the strings the data manager loads and saves, the
 * recent-list and window-size caps, and the grid formulas for columns, rows and lookups. The
 * stored strings are set by hand before each load. Because the World fixture is shared with the
 * job tests, each setting changed here with set is restored in a finally block.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static AAABuildMenu.AAABuildMenuPlugin;

namespace AAABuildMenu.Tests;

/// <summary>The rules the jobs rest on: search syntax, stored formats, caps, grid formulas, the window clamp.</summary>
[Collection("World")]
public class RuleTests(World world) {
  private readonly World w = world;

  /// <summary>
  /// Parses once, runs the query over every ZNetScene prefab that carries a Piece, and returns the
  /// matching prefab names in prefab order.
  /// </summary>
  private static string[] Matching(string text) {
    SearchQuery query = SearchQuery.Parse(text);
    return ZNetScene.instance.m_prefabs.Select(p => p.GetComponent<Piece>())
        .Where(p => p != null && query.Matches(p)).Select(p => p.name).ToArray();
  }

  [Fact]
  public void SearchQuery_PlainWordsMatchAnyField_PrefixesNarrow_AndEveryWordMustMatch() {
    // Null text and whitespace-only text both parse to an empty query.
    Assert.True(SearchQuery.Parse(null).IsEmpty);
    Assert.True(SearchQuery.Parse(" \t ").IsEmpty);
    // "WALL" matches regardless of case, and "flint" matches through the pieces' resources.
    Assert.Equal(["stake_wall", "wood_wall", "stone_wall"], Matching("WALL"));
    Assert.Equal(["stonecutter", "chopping_block"], Matching("flint"));
    // Every word must match, so the station stonecutter and wall together leave only stone_wall.
    Assert.Equal(["stone_wall"], Matching("stonecutter wall"));
    // n:, r: and s: limit a word to name, resource and station. No wood piece needs the
    // stonecutter, so the last pair matches nothing.
    Assert.Equal(["wood_wall", "wood_floor", "wood_door"], Matching("n:wood"));
    Assert.Equal(["stone_wall"], Matching("r:stone s:stonecutter"));
    Assert.Empty(Matching("r:wood s:stonecutter"));
  }

  [Fact]
  public void SearchQuery_StationAndUpgradePrefixes() {
    // A piece without a station never matches "s:"; a bare "s:" is a plain word.
    Assert.Contains("sconce", Matching("s:work"));
    Assert.DoesNotContain("campfire", Matching("s:work"));
    Assert.Empty(Matching("s:"));
    // A bare "su:" matches any station upgrade.
    Assert.Equal(["chopping_block"], Matching("su:"));
    // su: followed by text narrows the upgrades to matching stations.
    Assert.Equal(["chopping_block"], Matching("su:work"));
    Assert.Empty(Matching("su:forge"));
  }

  [Fact]
  public void SearchWithoutAllCategories_StaysInTheTab_AndHasNoAllButton() {
    w.Fresh();
    try {
      // With SearchAllCategories Off the search stays in the current tab, so only Stake wall
      // matches there, and no All filter button is built.
      w.Run("set General SearchAllCategories Off", "click InputField", "type n:wall", "wait 0.3");
      Assert.Equal(["Stake wall"], w.Shown());
      Assert.Null(w.Find("Filter_All"));
    } finally {
      w.Run("set General SearchAllCategories On");
    }
  }

  [Fact]
  public void FavoritesAndPins_SaveBothModes_AndLoadSkipsBlanks() {
    w.Fresh();
    try {
      // Astrid: marks a per-character entry, and the colon-less g1,g2 entry is shared. Blank names
      // and the empty Carl entry are skipped on load.
      SerializedFavorites.Value = "Astrid:a, b,|Carl:|g1,g2||";
      BuildMenuDataManager.LoadFavorites();
      Assert.Equal(["a", "b"], BuildMenuDataManager.CurrentFavorites.OrderBy(f => f));
      // Toggling a off leaves Astrid:b, and the save rewrites the whole string without the empty
      // entries.
      BuildMenuDataManager.ToggleFavorite("a");
      Assert.Equal("Astrid:b|g1,g2", SerializedFavorites.Value);

      SerializedPinned.Value = "Astrid:x|y";
      BuildMenuDataManager.LoadPinned();
      // Unpinning x empties Astrid's pins, so her entry is dropped and only the shared y remains.
      BuildMenuDataManager.TogglePinned("x");
      Assert.Equal("y", SerializedPinned.Value);

      // With FavoritesPerCharacter Off the shared list is current, and toggles change only its
      // part of the string.
      w.Run("set Favorites FavoritesPerCharacter Off");
      Assert.Equal(["g1", "g2"], BuildMenuDataManager.CurrentFavorites);
      BuildMenuDataManager.ToggleFavorite("g3");
      Assert.Equal("Astrid:b|g1,g2,g3", SerializedFavorites.Value);
      Assert.Equal(["y"], BuildMenuDataManager.GetPinnedPieceNames());
      BuildMenuDataManager.TogglePinned("z");
      Assert.Equal("y,z", SerializedPinned.Value);
    } finally {
      w.Run("set Favorites FavoritesPerCharacter On");
    }
  }

  [Fact]
  public void UsageStats_ReadTheirOwnFormat_SkipMalformedPairs_AndSaveEveryTenth() {
    // "b":x has no number and "c:d" has a colon in its key, so both are dropped. The space in "e":
    // 2 is accepted.
    SerializedUsageStats.Value = "{\"a\":3,\"b\":x,\"c:d\":1,\"e\": 2}";
    BuildMenuDataManager.LoadUsageStats();
    Assert.Equal(3, BuildMenuDataManager.GetUsageCount("a"));
    Assert.Equal(0, BuildMenuDataManager.GetUsageCount("b"));
    Assert.Equal(0, BuildMenuDataManager.GetUsageCount("c:d"));
    BuildMenuDataManager.SaveUsageStats();
    Assert.Equal("{\"a\":3,\"e\":2}", SerializedUsageStats.Value);

    // Six increments take a from 3 to 9 without a save. The seventh reaches 10, and then the value
    // is saved.
    for (int i = 0; i < 6; i++) BuildMenuDataManager.IncrementUsageCount("a");
    Assert.Equal("{\"a\":3,\"e\":2}", SerializedUsageStats.Value);
    BuildMenuDataManager.IncrementUsageCount("a");
    Assert.Equal("{\"a\":10,\"e\":2}", SerializedUsageStats.Value);
  }

  [Fact]
  public void Recents_AreNewestFirst_WithoutRepeats_AndCapped() {
    try {
      w.Run("set General MaxRecentItems 2");
      // Only Astrid's entry loads, with the blank skipped, and the cap of 2 drops c. On save the
      // colon-less entry is lost while Bob's is kept.
      SerializedRecents.Value = "Astrid:a, ,b,c|noColon|Bob:x";
      BuildMenuDataManager.LoadRecents();
      Assert.Equal(["a", "b"], BuildMenuDataManager.GetRecentPieces());
      // Re-adding b moves it to the front instead of repeating it, and adding c then pushes a out.
      BuildMenuDataManager.AddRecentPiece("b");
      Assert.Equal(["b", "a"], BuildMenuDataManager.GetRecentPieces());
      BuildMenuDataManager.AddRecentPiece("c");
      Assert.Equal(["c", "b"], BuildMenuDataManager.GetRecentPieces());

      // A cap below one still keeps the newest.
      w.Run("set General MaxRecentItems 0");
      BuildMenuDataManager.AddRecentPiece("d");
      BuildMenuDataManager.SaveRecents();
      Assert.Equal("Astrid:d|Bob:x", SerializedRecents.Value);
    } finally {
      w.Run("set General MaxRecentItems 20");
    }
  }

  [Fact]
  public void Columns_FollowTheViewportAndIconScale() {
    w.Fresh();
    try {
      // Without a HUD the result is the default 15. Scale 0.5 makes 32 px icons, so 960 / 32 = 30,
      // and scale 5 gives the same 7 as scale 2.
      Assert.Equal(15, EnhancedBuildMenu.ComputeColumns(null));
      foreach (var (scale, columns) in new[] { ("0.5", 30), ("2", 7), ("5", 7) }) {
        w.Run("set General IconScale " + scale);
        Assert.Equal(columns, EnhancedBuildMenu.ComputeColumns(w.Host.Hud));
      }
      // Shrinking the window by 128 px leaves 832 / 64 = 13 columns. RowCount gives one row even
      // for no pieces, and 14 pieces need two.
      w.Run("set General IconScale 1", "drag AAABuildMenuResizeHandle -128 0");
      Assert.Equal(13, EnhancedBuildMenu.Columns);
      Assert.Equal(1, EnhancedBuildMenu.RowCount(0));
      Assert.Equal(1, EnhancedBuildMenu.RowCount(13));
      Assert.Equal(2, EnhancedBuildMenu.RowCount(14));
    } finally {
      w.Run("set General IconScale 1");
      EnhancedBuildMenu.ResetWindowTransform();
    }
  }

  [Fact]
  public void GridLookups_OffTheGrid_ReturnNothing_AndOnePieceKeepsTheSelection() {
    w.Fresh();
    PieceTable table = w.Host.Player.m_buildPieces;
    try {
      w.Run("set General IconScale 2", "wait 0.1");
      // A null input handler yields (-1, -1). Cell (3, 0) lies past the tab's three pieces, so it
      // holds no piece.
      Assert.Equal(new Vector2Int(-1, -1), EnhancedBuildMenu.GetSelectedGridAll(w.Host.Hud, null));
      Assert.Null(table.GetPiece(table.GetSelectedCategory(), new Vector2Int(3, 0)));
      Piece bed = ZNetScene.instance.GetPrefab("bed").GetComponent<Piece>();
      // A piece missing from its category list gives false and category -1. It is then put back at
      // index 0.
      table.m_availablePieces[(int)Piece.PieceCategory.Furniture].Remove(bed);
      Assert.False(table.GetPieceIndex(bed, out _, out int category));
      Assert.Equal(-1, category);
      table.m_availablePieces[(int)Piece.PieceCategory.Furniture].Insert(0, bed);

      // With a single search result, moving right keeps the selection at (0, 0).
      w.Run("click InputField", "type n:campfire", "wait 0.3", "nav right");
      Assert.Equal(new Vector2Int(0, 0), table.GetSelectedIndex());
    } finally {
      w.Run("set General IconScale 1");
    }
  }

  [Fact]
  public void WindowSize_StaysInItsRange_AndGivesWayToTheScreen() {
    w.Fresh();
    try {
      // A large shrink clamps the saved offset to -300 by -150.
      w.Run("drag AAABuildMenuResizeHandle -1000 1000");
      Assert.Equal(new Vector2(-300f, -150f), WindowSizeOffset.Value);
      // 900 wider still fits 1920 - 16; 600 higher does not fit 1080 - 16, so 36 give way.
      w.Run("drag AAABuildMenuResizeHandle 5000 -5000");
      Assert.Equal(new Vector2(900f, 564f), WindowSizeOffset.Value);
      Assert.Equal(1064f, ((RectTransform)w.Host.Hud.m_pieceSelectionWindow.transform).rect.size.y);
    } finally {
      EnhancedBuildMenu.ResetWindowTransform();
    }
  }
}
