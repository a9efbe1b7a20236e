/*
 * Runs each feature of the build-menu mod end to end through the host example. It drives the mod
 * with text commands such as open, click, type, wait, place and "set Section Key Value" through
 * World.Run, then reads back HUD objects, config values and data-manager state. All tests share
 * one World through the xUnit "World" collection, so most begin with w.Fresh(), and most that
 * change a setting restore it in a finally block. The stand-down and save/load jobs instead call
 * World.RunExample on a new directory and inspect the printed output and the config file.
 */
using System.IO;
using System.Linq;
using AAABuildMenu.Example;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static AAABuildMenu.AAABuildMenuPlugin;

namespace AAABuildMenu.Tests;

/// <summary>One test a job of shared/jobs.md, run as a player runs it through the host example.</summary>
[Collection("World")]
public class JobTests(World world) {
  /// <summary>
  /// The shared World instance, so data such as usage counts, favourites and the sort setting can
  /// carry over from one test to the next.
  /// </summary>
  private readonly World w = world;

  [Fact]
  public void Start_BindsSettings_RegistersStrings_AppliesPatches() {
    // Settings are bound to a file named after ModGUID in the BepInEx config directory.
    Assert.Contains("EnableEnhancedMenu = On", File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, ModGUID + ".cfg")));
    Assert.Equal("Reset", Localization.instance.Localize("$aaabuildmenu_reset"));
    // The count template takes the number as {0}, so formatting it with 3 gives "3 matches".
    Assert.Equal("3 matches", string.Format(Localization.instance.Localize("$aaabuildmenu_count_match_many"), 3));
    // Harmony lists ModGUID among the owners of a patch on Hud.Awake, which shows the patches were
    // applied under the mod's id.
    Assert.Contains(ModGUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(Hud), nameof(Hud.Awake))).Owners);
    Assert.True(EnhancedBuildMenu.IsInitialized);
  }

  [Fact]
  public void Start_StandsDown_ForAnotherMenuMod_OrWhenSwitchedOff_AndKeepsSavedData() {
    // A new directory keeps this run's config apart from the shared world's.
    string dir = World.NewDir();
    File.WriteAllText(World.ConfigFile(dir), "[Data]\nSerializedFavorites = Astrid:campfire\n");
    // Passing another menu mod's GUID with --plugin makes the mod stand down. Commands are
    // separated by newlines, and quit ends the run.
    string output = World.RunExample(dir, "open\nshow PieceSelection\nquit\n", "--plugin", "org.someone.SearsCatalog");
    Assert.Contains("standing down", output);
    Assert.Contains("PieceIcon(Clone) tip=\"Campfire\"", output);
    Assert.DoesNotContain("EnhancedMenuSearchBar", output);
    // The favourites line read at start is still in the config after the stand-down run.
    Assert.Contains("SerializedFavorites = Astrid:campfire", File.ReadAllText(World.ConfigFile(dir)));

    // Overwriting the config drops the favourites and turns the menu off, which is the second way
    // to stand down.
    File.WriteAllText(World.ConfigFile(dir), "[General]\nEnableEnhancedMenu = Off\n");
    output = World.RunExample(dir, "open\nshow PieceSelection\nquit\n");
    Assert.Contains("disabled in config", output);
    Assert.Contains("PieceIcon(Clone) tip=\"Campfire\"", output);
    Assert.DoesNotContain("EnhancedMenuSearchBar", output);
  }

  [Fact]
  public void Menu_BecomesAScrollableGrid_WithHeaderStrips() {
    w.Fresh();
    Hud hud = w.Host.Hud;
    // The mask gains a ScrollRect, and the scrollbar and all five header strips exist as named
    // objects.
    Assert.NotNull(hud.m_pieceListMask.GetComponent<ScrollRect>());
    Assert.NotNull(w.Find("EnhancedMenuScrollbar"));
    foreach (string strip in new[] { "EnhancedMenuSearchBar", "EnhancedMenuFilterButtons", "EnhancedMenuMatchCount",
        "AAABuildMenuResizeHandle", "AAABuildMenuMoveHandle" })
      Assert.NotNull(w.Find(strip));
    // The strips' 80 px come off the top of the list; the scrollbar gutter widens it by 10.
    Assert.Equal(new Vector2(-10f, -140f), hud.m_pieceListMask.offsetMax);
    // At IconScale 1 an icon is 64 px, half of the 128 px at scale 2. The 960 px left after the 10
    // px gutter therefore hold 960 / 64 = 15 columns, and the default tab's three pieces read "3
    // pieces".
    Assert.Equal(15, EnhancedBuildMenu.Columns);
    Assert.Equal("3 pieces", w.Find("EnhancedMenuMatchCount").GetComponent<TMP_Text>().text);

    // IconScale is restored in finally, so a failed assert cannot leave larger icons for later
    // tests.
    try {
      // After Filter_All the grid holds all 14 pieces from every category.
      w.Run("set General IconScale 2", "click Filter_All", "wait 0.3");
      // (970 - 10) / 128 gives 7 columns; icons were cloned for all 14 pieces.
      Assert.Equal(7, EnhancedBuildMenu.Columns);
      Assert.Equal(14, w.Shown().Count);
      // With 7 columns, icon 8 sits in row 8 / 7 = 1 and column 8 % 7 = 1, so it is placed at
      // (128, -128); rows go down as y goes negative.
      var icon = (RectTransform)hud.m_pieceIcons[8].m_go.transform;
      Assert.Equal(new Vector2(128f, -128f), icon.anchoredPosition);
      Assert.Equal(new Vector2(128f, 128f), icon.sizeDelta);
      Assert.Same(hud.m_pieceListRoot, icon.parent);
      // The content root spans 7 columns of 128 px and 14 / 7 = 2 rows, plus 32 px of height.
      Assert.Equal(new Vector2(7 * 128f, 2 * 128f + 32f), hud.m_pieceListRoot.sizeDelta);
    } finally {
      w.Run("set General IconScale 1");
    }
  }

  [Fact]
  public void Search_FiltersAfterAPause_AndTheXClears() {
    w.Fresh();
    // Typing starts a delayed search, so after 0.1 s the tab still shows its own three pieces.
    w.Run("click InputField", "type n:wall", "wait 0.1");
    Assert.Equal(["Campfire", "Stake wall", "Sconce"], w.Shown());
    // By 0.4 s in total the query has run, and walls from other tabs appear.
    w.Run("wait 0.3");
    Assert.Equal(["Stake wall", "Wood wall", "Stone wall"], w.Shown());
    Assert.Equal("3 matches", w.Find("EnhancedMenuMatchCount").GetComponent<TMP_Text>().text);

    // The clear button empties the query, which brings back the tab's pieces, and then the button
    // itself is gone.
    w.Run("click ClearButton", "wait 0.3");
    Assert.Equal(["Campfire", "Stake wall", "Sconce"], w.Shown());
    Assert.Null(w.Find("ClearButton"));
  }

  [Fact]
  public void FilterButtons_CraftAndMissingExclude_FavoritesAll_AndReset() {
    w.Fresh();
    // Can craft keeps nine pieces.
    w.Run("click Filter_CanCraft", "wait 0.1");
    Assert.Equal(["Campfire", "Stake wall", "Sconce", "Workbench", "Forge", "Wood wall", "Wood floor", "Wood door", "Chest"], w.Shown());

    w.Run("click Filter_MissingMaterials", "wait 0.1");
    // Missing materials replaces Can craft instead of adding to it. Its five pieces are the other
    // five of the 14, the Can craft button turns white again, and the active button is tinted.
    Assert.Equal(["Stonecutter", "Chopping block", "Stone wall", "Bed", "Reinforced chest"], w.Shown());
    Assert.Equal(Color.white, w.Find("Filter_CanCraft").GetComponent<Image>().color);
    Assert.NotEqual(Color.white, w.Find("Filter_MissingMaterials").GetComponent<Image>().color);

    // Favouriting by prefab name is enough for the Favorites filter to show the piece under its
    // display name.
    BuildMenuDataManager.ToggleFavorite("bed");
    w.Run("click Filter_Favorites", "wait 0.1");
    Assert.Equal(["Bed"], w.Shown());

    // After these three clicks the grid holds all 14 pieces again.
    w.Run("click Filter_MissingMaterials", "click Filter_Favorites", "click Filter_All", "wait 0.1");
    Assert.Equal(14, w.Shown().Count);

    // Reset on another tab: the tab visited under the every-category filter shows its own pieces again.
    w.Run("category 1", "click ResetButton", "category 0", "wait 0.1");
    Assert.Equal(["Campfire", "Stake wall", "Sconce"], w.Shown());
    // After Reset the All button is untinted.
    Assert.Equal(Color.white, w.Find("Filter_All").GetComponent<Image>().color);
  }

  [Fact]
  public void SortButton_CyclesTheModes() {
    w.Fresh();
    // A local function, so the label is looked up afresh after each click.
    TMP_Text label() => w.Find("SortButton").GetComponentInChildren<TMP_Text>();
    Assert.Equal("Sort: Default", label().text);
    w.Run("click SortButton", "wait 0.1");
    Assert.Equal("Sort: A-Z", label().text);
    Assert.Equal(["Campfire", "Sconce", "Stake wall"], w.Shown());
    w.Run("click SortButton", "wait 0.1");
    Assert.Equal("Sort: Cost", label().text);
    Assert.Equal(["Sconce", "Stake wall", "Campfire"], w.Shown());
    // A thousand uses put Stake wall first under Most used, whatever counts earlier tests left in
    // the shared world.
    for (int i = 0; i < 1000; i++) BuildMenuDataManager.IncrementUsageCount("stake_wall");
    w.Run("click SortButton", "wait 0.1");
    Assert.Equal("Sort: Most used", label().text);
    Assert.Equal("Stake wall", w.Shown()[0]);
    // The fifth click wraps back to the default order, and DefaultSortMode then reads Vanilla.
    w.Run("click SortButton", "wait 0.1");
    Assert.Equal(PieceSortMode.Vanilla, DefaultSortMode.Value);
    Assert.Equal(["Campfire", "Stake wall", "Sconce"], w.Shown());
  }

  [Fact]
  public void MaterialsDropdown_ListsChipsAndAll_FiltersByAnySelected_AndSearches() {
    w.Fresh();
    w.Run("click MaterialsButton");
    // The list starts with Clear selection and a chip section, then an All materials section with
    // every material in alphabetical order.
    Assert.Equal(["Clear selection", "Common", "Wood", "Stone", "Flint", "Bronze", "Deer hide", "Resin",
        "All materials", "Bronze", "Deer hide", "Flint", "Resin", "Stone", "Wood"], Host.Texts(w.Find("Content")));

    w.Run("click mat Flint", "wait 0.1");
    // Flint alone selects the two pieces that use flint, both from outside the current tab.
    Assert.Equal(["Stonecutter", "Chopping block"], w.Shown());
    w.Run("click mat Bronze", "wait 0.1");
    // Adding Bronze widens the result, because a piece matches when it uses any selected material.
    Assert.Equal(["Stonecutter", "Chopping block", "Reinforced chest"], w.Shown());

    w.Run("click MatSearch", "type st");
    // The dropdown's own search keeps Clear selection and the names containing "st" in any case.
    Assert.Equal(["Clear selection", "Stone"], Host.Texts(w.Find("Content")));
    w.Run("click mat Clear selection", "wait 0.1");
    Assert.Equal(["Campfire", "Stake wall", "Sconce"], w.Shown());

    w.Run("click MaterialsButton");
    // A second click on the button closes the dropdown.
    Assert.Null(w.Find("MaterialsDropdown"));
  }

  [Fact]
  public void Favorites_ModifierClickOrStar_Border_PerCharacter_AndClearAll() {
    w.Fresh();
    // Holding LeftAlt while clicking a piece favourites it, and the menu stays open.
    w.Run("hold LeftAlt", "piece 0", "release LeftAlt");
    Assert.True(BuildMenuDataManager.IsFavorite("campfire"));
    Assert.True(Hud.IsPieceSelectionVisible());
    Transform border = w.Host.Hud.m_pieceIcons[0].m_go.transform.Find("StatusBorder");
    Assert.True(border.gameObject.activeSelf);
    // The icon's StatusBorder is shown in the configured favourite colour.
    Assert.Equal(FavoriteBorderColor.Value, border.GetComponent<Image>().color);

    // Hovering an icon shows its star. Clicking the star favourites Stake wall and turns the star
    // gold (1, 0.84, 0).
    w.Run("hover 1", "click FavoriteStar", "wait 0.1");
    Assert.True(BuildMenuDataManager.IsFavorite("stake_wall"));
    Assert.Equal(new Color(1f, 0.84f, 0f, 1f), w.Find("FavoriteStar").GetComponent<Image>().color);

    try {
      // Switching to shared favourites hides Campfire, which was stored for the character, and
      // switching back restores it.
      w.Run("set Favorites FavoritesPerCharacter Off");
      Assert.False(BuildMenuDataManager.IsFavorite("campfire"));
    } finally {
      w.Run("set Favorites FavoritesPerCharacter On");
    }
    Assert.True(BuildMenuDataManager.IsFavorite("campfire"));

    // Clearing from code still hides the border once a frame has run.
    BuildMenuDataManager.ClearAllFavorites();
    w.Run("wait 0.1");
    Assert.Empty(BuildMenuDataManager.CurrentFavorites);
    Assert.False(border.gameObject.activeSelf);
  }

  [Fact]
  public void Pins_TrackHaveAndNeed_InBothFormats_MoveWithDrag_AndTheTitleClears() {
    w.Fresh();
    // Ctrl-click pins the Sconce, and the tracker lists each material as have/need: 20/2 and 2/2.
    w.Run("hold LeftControl", "piece 2", "release LeftControl", "wait 0.3");
    Assert.True(BuildMenuDataManager.IsPinned("sconce"));
    GameObject tracker = w.Find("AAABuildMenu_PinTracker");
    Assert.Equal(["Pinned recipes", "Sconce", "20/2", "2/2"], Host.Texts(tracker));
    // The panel goes with the HUD at logout; the next one shows the same pins.
    Object.Destroy(tracker);
    w.Run("wait 0.3");
    tracker = w.Find("AAABuildMenu_PinTracker");
    Assert.Equal(["Pinned recipes", "Sconce", "20/2", "2/2"], Host.Texts(tracker));

    // Placing a Sconce spends two of each material, giving 18/2 and 0/2. The count that is met
    // turns green, and the short one turns red.
    w.Run("place sconce", "wait 0.3");
    Assert.Equal(["Pinned recipes", "Sconce", "18/2", "0/2"], Host.Texts(tracker));
    TMP_Text[] counts = Host.Active(tracker).Where(g => g.name == "count").Select(g => g.GetComponent<TMP_Text>()).ToArray();
    Assert.Equal(new Color(0.55f, 1f, 0.55f), counts[0].color);
    Assert.Equal(new Color(1f, 0.6f, 0.6f), counts[1].color);

    try {
      w.Run("set Pinning PinTrackerFormat Compact", "wait 0.3");
      string header = w.Find("Pin_sconce").GetComponent<TMP_Text>().text;
      Assert.StartsWith("Sconce   <size=85%>", header);
      // Compact folds the counts into the title line. Resin's shortfall uses FF9999, the hex form
      // of the (1, 0.6, 0.6) red above, since 0.6 × 255 = 153 = 0x99.
      Assert.Contains("<color=#FF9999>Resin 0/2</color>", header);

      // With PinTrackerOnlyInBuildMenu on, the panel goes when the menu closes and returns when it
      // opens.
      w.Run("set Pinning PinTrackerOnlyInBuildMenu On", "close");
      Assert.Null(w.Find("AAABuildMenu_PinTracker"));
      w.Run("open");
      Assert.NotNull(w.Find("AAABuildMenu_PinTracker"));

      w.Run("drag AAABuildMenu_PinTracker 30 -20");
      // Dragging the panel stores its offset.
      Assert.Equal(new Vector2(30f, -20f), PinTrackerOffset.Value);
      w.Run("set Pinning PinTrackerOffset 0, 0", "set Pinning PinTrackerAnchor TopRight");
      // With no offset and the TopRight anchor, corner 2 of the panel lies at (1920 - 16, 1080 -
      // 16).
      Assert.Equal(new Vector3(1904f, 1064f), World.Corners(w.Find("AAABuildMenu_PinTracker"))[2]);
    } finally {
      // Every pin setting changed above is put back, even after a failure.
      w.Run("set Pinning PinTrackerFormat Lines", "set Pinning PinTrackerOnlyInBuildMenu Off", "set Pinning PinTrackerOffset 0, 0",
          "set Pinning PinTrackerAnchor MiddleLeft");
    }

    w.Run("hover 1", "wait 0.1");
    Graphic badge = w.Host.Hud.m_pieceIcons[1].m_go.transform.Find("PinIndicator").GetComponent<Graphic>();
    // On hover, an unpinned icon shows its pin badge at 30% opacity, and clicking the badge pins
    // the piece.
    Assert.Equal(0.3f, badge.color.a);
    w.Run("click PinIndicator");
    Assert.True(BuildMenuDataManager.IsPinned("stake_wall"));

    // Clicking the tracker's title unpins everything, and the empty tracker is removed.
    w.Run("click Title", "wait 0.1");
    Assert.Empty(BuildMenuDataManager.GetPinnedPieceNames());
    Assert.Null(w.Find("AAABuildMenu_PinTracker"));
  }

  [Fact]
  public void Placing_CountsUse_AndPutsThePieceFirstInRecents_Capped() {
    w.Fresh();
    // The count is read first because earlier tests in the shared world may already have placed
    // walls.
    int before = BuildMenuDataManager.GetUsageCount("wood_wall");
    w.Run("place wood_wall", "place campfire");
    Assert.Equal(before + 1, BuildMenuDataManager.GetUsageCount("wood_wall"));
    // Recents hold prefab names, newest first.
    Assert.Equal(["campfire", "wood_wall"], BuildMenuDataManager.GetRecentPieces().Take(2));

    w.Run("click Filter_Recent", "wait 0.1");
    // The Recent filter shows the same order, by display name.
    Assert.Equal(["Campfire", "Wood wall"], w.Shown().Take(2));

    try {
      // Lowering the cap to 2 trims the list at the next placement to sconce and campfire, so
      // wood_wall falls off.
      w.Run("set General MaxRecentItems 2", "place sconce");
      Assert.Equal(["sconce", "campfire"], BuildMenuDataManager.GetRecentPieces());
    } finally {
      w.Run("set General MaxRecentItems 20");
    }
  }

  [Fact]
  public void Data_IsSavedAtShutdown_AndLoadedAtTheNextStart() {
    string dir = World.NewDir();
    // Alt-click favourites the first piece and Ctrl-click pins the second. One wood wall is placed
    // before quit saves.
    World.RunExample(dir, "open\nhold LeftAlt\npiece 0\nrelease LeftAlt\nhold LeftControl\npiece 1\nrelease LeftControl\n" +
        "place wood_wall\nquit\n");
    string config = File.ReadAllText(World.ConfigFile(dir));
    // Per-character lists are stored as Name:items, and usage counts as a JSON-style object.
    Assert.Contains("SerializedFavorites = Astrid:campfire", config);
    Assert.Contains("SerializedPinned = Astrid:stake_wall", config);
    Assert.Contains("SerializedUsageStats = {\"wood_wall\":1}", config);
    Assert.Contains("SerializedRecents = Astrid:wood_wall", config);

    string output = World.RunExample(dir, "open\nshow Root\nshow AAABuildMenu_PinTracker\nquit\n");
    // The second run loads the favourite at start, so Campfire's border shows FFD600FF: 0.84 × 255
    // ≈ 214 = D6 for green.
    Assert.Contains("  PieceIcon(Clone) tip=\"Campfire\"\n    icon\n    selected\n    StatusBorder color=FFD600FF", output);
    Assert.Contains("Pin_stake_wall \"Stake wall\"", output);
  }

  [Fact]
  public void KeyHints_ShowTheKeys_HideWithTheMenu_AndFollowLanguageAndKeys() {
    w.Fresh();
    // Each hint shows its key, the mouse button where one is used, and its localized label.
    Assert.Equal(["Alt", "Mouse-1", "Favorite"], Host.Texts(w.Find("AAABuildMenu_FavoriteHint")));
    Assert.Equal(["Ctrl", "Mouse-1", "Pin recipe"], Host.Texts(w.Find("AAABuildMenu_PinHint")));
    Assert.Equal(["Ctrl+F", "Search"], Host.Texts(w.Find("AAABuildMenu_SearchHint")));

    // Closing the menu removes the hint row, and with ShowKeyHints Off the row stays away even
    // while the menu is open.
    w.Run("close");
    Assert.Null(w.Find("AAABuildMenu_HintRow"));
    w.Run("open", "set General ShowKeyHints Off");
    Assert.Null(w.Find("AAABuildMenu_HintRow"));
    w.Run("set General ShowKeyHints On");

    // Adding a German word and switching language relabels the search hint at once.
    Localization.instance.AddWord("aaabuildmenu_hint_search", "Suche", "German");
    w.Run("language German");
    Assert.Equal(["Ctrl+F", "Suche"], Host.Texts(w.Find("AAABuildMenu_SearchHint")));
    w.Run("language English");

    try {
      // A rebinding shows the modifier first, so G + LeftAlt reads Alt+G.
      w.Run("set Keys FocusSearchKey G + LeftAlt");
      Assert.Equal(["Alt+G", "Search"], Host.Texts(w.Find("AAABuildMenu_SearchHint")));
    } finally {
      w.Run("set Keys FocusSearchKey F + LeftControl");
    }
  }

  [Fact]
  public void Grips_ResizeAndMove_OnScreen_Saved_AndTheWindowReturnsOnOpen() {
    w.Fresh();
    GameObject window = w.Host.Hud.m_pieceSelectionWindow;
    // Dragging the grip 128 right and 64 down grows the 1000 × 500 window to 1128 × 564 and saves
    // the growth. The wider list leaves 960 + 128 = 1088 px, and 1088 / 64 = 17 columns.
    w.Run("drag AAABuildMenuResizeHandle 128 -64");
    Assert.Equal(new Vector2(1128f, 564f), ((RectTransform)window.transform).rect.size);
    Assert.Equal(new Vector2(128f, 64f), WindowSizeOffset.Value);
    Assert.Equal(17, EnhancedBuildMenu.Columns);

    // A far move is clamped: the left edge stops 8 px inside the screen, and the saved offset is
    // negative.
    w.Run("drag AAABuildMenuMoveHandle -5000 0");
    Assert.Equal(8f, World.Corners(window)[0].x);
    Assert.True(WindowPosOffset.Value.x < 0f);

    // The window is pushed off screen while closed. Opening it clamps it back, with its right edge
    // at 1920 - 8.
    w.Run("close");
    ((RectTransform)window.transform).anchoredPosition += new Vector2(5000f, 0f);
    w.Run("open");
    Assert.Equal(1912f, World.Corners(window)[2].x);

    // ResetWindowTransform restores the 1000 × 500 size and clears the saved position offset.
    EnhancedBuildMenu.ResetWindowTransform();
    Assert.Equal(new Vector2(1000f, 500f), ((RectTransform)window.transform).rect.size);
    Assert.Equal(Vector2.zero, WindowPosOffset.Value);
  }

  [Fact]
  public void Navigation_WrapsOnTheGrid_AndLookupsAgree() {
    w.Fresh();
    PieceTable table = w.Host.Player.m_buildPieces;
    try {
      // IconScale 2 gives 7 columns, so the 14 pieces fill two full rows.
      w.Run("set General IconScale 2", "click Filter_All", "wait 0.1");
      Assert.Equal(7, EnhancedBuildMenu.Columns);
      table.SetSelected(new Vector2Int(0, 0));
      // Moves wrap within the grid: left from column 0 goes to column 6 of the same row.
      w.Run("nav left");
      Assert.Equal(new Vector2Int(6, 0), table.GetSelectedIndex());
      // Up from the top row lands on the bottom row.
      w.Run("nav up");
      Assert.Equal("Reinforced chest", Localization.instance.Localize(table.GetSelectedPiece().m_name));
      // Right from the last column wraps to column 0 of the same row, and down from the last row
      // returns to row 0.
      w.Run("nav right");
      Assert.Equal(new Vector2Int(0, 1), table.GetSelectedIndex());
      w.Run("nav down");
      Assert.Equal(new Vector2Int(0, 0), table.GetSelectedIndex());

      // Index 9 maps to column 9 % 7 = 2 and row 9 / 7 = 1. The table, the HUD's icon lookup and
      // the player all agree on that cell and on the piece's category.
      Piece piece = w.Host.Player.GetBuildPieces()[9];
      Assert.True(table.GetPieceIndex(piece, out Vector2Int index, out int category));
      Assert.Equal(new Vector2Int(2, 1), index);
      Assert.Equal(table.m_categories.IndexOf(piece.m_category), category);
      Assert.Equal(index, w.Host.Hud.GetSelectedGrid(w.Host.Hud.m_pieceIcons[9].m_go.GetComponent<UIInputHandler>()));
      Assert.Same(piece, w.Host.Player.GetPiece(index));
    } finally {
      w.Run("set General IconScale 1");
    }
  }

  [Fact]
  public void InputGuard_TypingIsAMenu_AndTheWheelStaysWithTheGridAndDropdown() {
    w.Fresh();
    // Before typing, Menu reports nothing open. Focusing the search field makes it report visible
    // and active, and clicking a tab ends that.
    Assert.False(Menu.IsVisible());
    w.Run("click InputField");
    Assert.True(Menu.IsVisible());
    Assert.True(Menu.IsActive());
    w.Run("click Tab0");
    Assert.False(Menu.IsVisible());

    Vector2 grid = World.Center(w.Host.Hud.m_pieceListMask);
    // The run output reports the wheel as 0 with the mouse over the grid, and as 1 elsewhere.
    Assert.Contains("as 0", w.Run($"mouse {grid.x} {grid.y}", "scroll 1"));
    Assert.Contains("as 1", w.Run("mouse 5 5", "scroll 1"));

    // A point of the open dropdown that lies outside the grid.
    w.Run("click MaterialsButton");
    Vector3[] box = World.Corners(w.Find("MaterialsDropdown"));
    // The point lies 5 px inside the dropdown's corner 0, and the next line checks that it falls
    // outside the grid mask.
    var below = new Vector2(box[0].x + 5f, box[0].y + 5f);
    Assert.False(RectTransformUtility.RectangleContainsScreenPoint(w.Host.Hud.m_pieceListMask, below, null));
    // Over the open dropdown the output shows 0 too, and after the dropdown closes the same point
    // gives 1.
    Assert.Contains("as 0", w.Run($"mouse {below.x} {below.y}", "scroll 1"));
    w.Run("click MaterialsButton");
    Assert.Contains("as 1", w.Run("scroll 1"));
  }

  [Fact]
  public void FocusSearchKey_PutsTheCursorInTheSearchBar_WhileTheMenuIsOpen() {
    w.Fresh();
    // Ctrl+F focuses the search bar while the menu is open. After the menu closes, the same keys
    // leave the bar unfocused.
    w.Run("key LeftControl F");
    Assert.True(EnhancedBuildMenu.IsSearchFocused());
    w.Run("click Tab0", "close", "key LeftControl F");
    Assert.False(EnhancedBuildMenu.IsSearchFocused());
  }

  [Fact]
  public void LiveSettings_RebuildTheHeader_RestyleBadges_AndRelabelSort() {
    w.Fresh();
    try {
      // A filter set before the rebuild goes with its button.
      w.Run("click Filter_CanCraft", "set General EnableFilters Off", "wait 0.1");
      // With filters off the grid shows the tab's three pieces again, even though Can craft was
      // active.
      Assert.Equal(["Campfire", "Stake wall", "Sconce"], w.Shown());
      Assert.Null(w.Find("EnhancedMenuFilterButtons"));
      Assert.NotNull(w.Find("EnhancedMenuSearchBar"));
      // Without the filter row the list's top edge moves from -140 to -112, so that row took 28
      // px.
      Assert.Equal(-112f, w.Host.Hud.m_pieceListMask.offsetMax.y);
      w.Run("set General EnableFilters On", "set General ShowMatchCount Off");
      Assert.NotNull(w.Find("EnhancedMenuFilterButtons"));
      Assert.Null(w.Find("EnhancedMenuMatchCount"));

      BuildMenuDataManager.TogglePinned("stake_wall");
      // The corner and symbol settings restyle an existing pin badge without reopening the menu.
      w.Run("wait 0.1", "set Pinning PinIndicatorCorner BottomRight", "set Pinning PinIndicatorSymbol #");
      Transform badge = w.Host.Hud.m_pieceIcons[1].m_go.transform.Find("PinIndicator");
      // BottomRight anchors the badge at (1, 0), the bottom-right of its icon.
      Assert.Equal(new Vector2(1f, 0f), ((RectTransform)badge).anchorMin);
      Assert.Equal("#", badge.GetComponent<TMP_Text>().text);

      // Changing the sort setting relabels the sort button.
      w.Run("set General DefaultSortMode Cost");
      Assert.Equal("Sort: Cost", w.Find("SortButton").GetComponentInChildren<TMP_Text>().text);
    } finally {
      w.Run("set General ShowMatchCount On", "set Pinning PinIndicatorCorner TopLeft", "set Pinning PinIndicatorSymbol P");
    }
  }
}
