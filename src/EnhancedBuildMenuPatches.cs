using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using static AAABuildMenu.AAABuildMenuPlugin;

namespace AAABuildMenu;

[HarmonyPatch]
public static class EnhancedBuildMenuPatches {
  // SoftDependency GUIDs (must match AAABuildMenuPlugin attributes)
  private const string PieceManagerId = "org.bepinex.helpers.PieceManager";
  private const string JotunnId = "com.jotunn.jotunn";

  // Tracks whether the piece-selection menu was visible last frame, to detect the
  // closed -> open transition for the "always open on screen" safety net.
  private static bool _menuWasVisible;

  // A second mod that overhauls the same build menu (SearsCatalog) detected under any
  // plugin GUID. If present, AAABuildMenu stands down so the two never fight.
  private static bool ConflictingMenuModInstalled() {
    // The match is on a case-insensitive substring of the GUID, so any GUID containing
    // "searscatalog" counts as the other menu mod.
    foreach (string guid in Chainloader.PluginInfos.Keys) {
      if (guid.IndexOf("searscatalog", StringComparison.OrdinalIgnoreCase) >= 0)
        return true;
    }
    return false;
  }

  // ---------------------------------------------------------------------
  // Lifecycle / bootstrap
  // ---------------------------------------------------------------------

  [HarmonyPatch(typeof(Hud), nameof(Hud.Awake))]
  [HarmonyPostfix]
  [HarmonyPriority(Priority.Last)]
  // Run after PieceManager/Jotunn so our re-laid-out grid has the last word for the pieces they register.
  [HarmonyAfter(PieceManagerId, JotunnId)]
  private static void Hud_Awake_InitEnhancedMenu(Hud __instance) {
    if (AAABuildMenuPlugin.EnableEnhancedMenu.Value==Toggle.Off) {
      AAABuildMenuPlugin.AAABuildMenuLogger.LogInfo("Enhanced Build Menu is disabled in config");
      return;
    }
    // When the check passes, the method returns before Initialize, so IsInitialized stays false
    // and every later patch falls through to vanilla.
    if (ConflictingMenuModInstalled()) {
      AAABuildMenuPlugin.AAABuildMenuLogger.LogWarning(
          "SearsCatalog detected — it overhauls the same build menu. AAABuildMenu is standing down to avoid "
          + "conflicts. Remove one of the two.");
      return;
    }

    // Data has to load before the UI is built, because the UI shows favourites, recents and usage
    // counts from that data.
    try {
      BuildMenuDataManager.Initialize();
      EnhancedBuildMenu.InitializeUI(__instance);
    } catch (Exception e) {
      AAABuildMenuPlugin.AAABuildMenuLogger.LogError($"Error initializing Enhanced Build Menu in Hud.Awake: {e.Message}");
      AAABuildMenuPlugin.AAABuildMenuLogger.LogError(e.StackTrace);
    }
  }

  /// <summary>
  /// This runs as a prefix, so usage and favourite data is saved before the game tears down its
  /// state.
  /// </summary>
  [HarmonyPatch(typeof(Game), nameof(Game.Shutdown))]
  [HarmonyPrefix]
  private static void Game_Shutdown_SaveBuildMenuData() {
    if (AAABuildMenuPlugin.EnableEnhancedMenu.Value==Toggle.Off) return;
    // A menu that stood down loaded no data, and saving its empty sets would wipe what is stored.
    if (!EnhancedBuildMenu.IsInitialized) return;

    try {
      BuildMenuDataManager.SaveAllData();
    } catch (Exception e) {
      AAABuildMenuPlugin.AAABuildMenuLogger.LogError($"Error saving build menu data on shutdown: {e.Message}");
    }
  }

  // ---------------------------------------------------------------------
  // Per-frame update: hotkey, placement filter, grid-size swap
  // ---------------------------------------------------------------------

  [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateBuild))]
  [HarmonyPrefix]
  private static void Hud_UpdateBuild_ApplyFilters(Player player) {
    if (AAABuildMenuPlugin.EnableEnhancedMenu.Value==Toggle.Off) return;
    if (!EnhancedBuildMenu.IsInitialized) return;

    try {
      // Size the grid first, so any rebuild this frame (placement filter, unlock) happens at
      // the final column count.
      EnhancedBuildMenu.Columns = EnhancedBuildMenu.ComputeColumns(Hud.instance);

      // Focus hotkey works while the piece menu is open.
      if (Hud.IsPieceSelectionVisible() && AAABuildMenuPlugin.FocusSearchKey.Value.IsKeyDown()) {
        EnhancedBuildMenu.FocusSearch();
      }

      // NeedsRefresh stops the filter from running every frame; it runs only when something has
      // marked the list as stale.
      if (EnhancedBuildMenu.NeedsRefresh && player != null && player.m_buildPieces != null) {
        // Immediate: apply recalculated ghost-placement status this frame, regardless of whether
        // the piece menu is currently open; the new view starts at its first row.
        EnhancedBuildMenu.ApplyFilter(player, player.m_buildPieces, scrollToTop: true);
      }
    } catch (Exception e) {
      AAABuildMenuPlugin.AAABuildMenuLogger.LogError($"Error in Hud.UpdateBuild filter: {e.Message}");
    }
  }

  // ---------------------------------------------------------------------
  // Input blocking while the search box is focused
  // ---------------------------------------------------------------------

  // Makes the game treat its own Inventory/Map toggles as "a menu is open" while the search box
  // is focused, so they don't re-trigger and instantly close it. Every gameplay action below
  // (one-handed switch, block, consume, hide, attack) is gated with
  // `Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible()` — so while typing we
  // also report "visible" when our filter TextInput has focus, and 1–8/H/C/I/F1/mouse-attack
  // do nothing (no gamepad prompt change, no H pose-hide, no weapon switch).
  [HarmonyPatch(typeof(Menu), nameof(Menu.IsVisible))]
  [HarmonyPostfix]
  private static void Menu_IsVisible_BlockInputWhileTyping(ref bool __result) {
    if (AAABuildMenuPlugin.EnableEnhancedMenu.Value==Toggle.Off) return;
    if (!EnhancedBuildMenu.IsInitialized) return;
    // Reporting "menu open" while the search box has focus stops typed letters from reaching
    // gameplay key bindings.
    if (EnhancedBuildMenu.IsSearchFocused()) __result = true;
  }

  // Makes Inventory.Update's toggle check see "Map" as active (typing/I instantly closes Map).
  [HarmonyPatch(typeof(Menu), nameof(Menu.IsActive))]
  [HarmonyPostfix]
  private static void Menu_IsActive_BlockMapWhileTyping(ref bool __result) {
    if (AAABuildMenuPlugin.EnableEnhancedMenu.Value.IsOff()) return;
    if (!EnhancedBuildMenu.IsInitialized) return;
    if (EnhancedBuildMenu.IsSearchFocused()) __result = true;
  }

  // Swallows mouse-scroll input whenever the menu says it should be consumed, so that
  // Player.UpdatePlacementGhost doesn't also use it to rotate the placement ghost.
  [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
  [HarmonyPostfix]
  private static void ZInput_GetMouseScrollWheel_BlockOverScrollAreas(ref float __result) {
    // Returning early on zero avoids the config and state checks on the many frames with no
    // scroll.
    if (__result == 0.0f) return;
    if (AAABuildMenuPlugin.EnableEnhancedMenu.Value==Toggle.Off) return;
    if (!EnhancedBuildMenu.IsInitialized) return;
    if (EnhancedBuildMenu.ShouldConsumeScroll()) __result = 0.0f;
  }

  // ---------------------------------------------------------------------
  // Key hint bar: append build-mode entries & focus state
  // ---------------------------------------------------------------------

  [HarmonyPatch(typeof(KeyHints), nameof(KeyHints.UpdateHints))]
  [HarmonyPostfix]
  private static void KeyHints_UpdateHints_AddBuildMenuHints(KeyHints __instance) {
    if (AAABuildMenuPlugin.EnableEnhancedMenu.Value.IsOff()) return;
    if (!EnhancedBuildMenu.IsInitialized) return;

    try {
      BuildMenuKeyHints.Refresh(__instance);
    } catch (Exception e) {
      AAABuildMenuPlugin.AAABuildMenuLogger.LogError($"Error updating build-menu key hints: {e.Message}");
    }
  }

  // ---------------------------------------------------------------------
  // Pinned-recipe tracker: live update every frame
  // ---------------------------------------------------------------------

  [HarmonyPatch(typeof(Hud), nameof(Hud.Update))]
  [HarmonyPostfix]
  private static void Hud_Update_TickPinTracker(Hud __instance) {
    if (AAABuildMenuPlugin.EnableEnhancedMenu.Value==Toggle.Off) return;
    if (!EnhancedBuildMenu.IsInitialized) return;
    try {
      PinnedRecipeTracker.Tick(__instance);

      // Safety net: whenever the piece-selection menu opens, make sure the window is on screen.
      bool menuVisible = Hud.IsPieceSelectionVisible();
      // This fires only on the closed-to-open edge, so a window the player drags while the menu is
      // open is never snapped back.
      if (menuVisible && !_menuWasVisible) EnhancedBuildMenu.EnsureWindowOnScreen();
      _menuWasVisible = menuVisible;
    } catch (Exception e) {
      AAABuildMenuPlugin.AAABuildMenuLogger.LogError($"Error ticking pin tracker: {e.Message}");
    }
  }

  // ---------------------------------------------------------------------
  // Replace the List-mode rendering entirely
  // ---------------------------------------------------------------------

  [HarmonyPatch(typeof(Hud), nameof(Hud.UpdatePieceList))]
  [HarmonyPrefix]
  private static bool Hud_UpdatePieceList_Override(
      Hud __instance,
      Player player,
      Vector2Int selectedNr,
      Piece.PieceCategory category,
      bool updateAllBuildStatuses) {
    // Returning true runs vanilla rendering. That happens when the menu is off, not initialized,
    // or when it throws.
    if (AAABuildMenuPlugin.EnableEnhancedMenu.Value==Toggle.Off) return true;
    if (!EnhancedBuildMenu.IsInitialized) return true;

    try {
      EnhancedBuildMenu.RenderPieceList(__instance, player, selectedNr, category, updateAllBuildStatuses);
      return false; // Skip original rendering
    } catch (Exception e) {
      AAABuildMenuPlugin.AAABuildMenuLogger.LogError($"Error in enhanced UpdatePieceList: {e.Message}");
      return true; // Fall back to original rendering on error
    }
  }

  // ---------------------------------------------------------------------
  // Quick favorite / pin: plain left-click toggles, no modifier needed
  // ---------------------------------------------------------------------

  // Plain left-click (no Shift/Ctrl) toggles favorite, or pinned-recipe when the window
  // Settings toggle is on. The spawn/place code below is skipped (prefix returns false) —
  // but ONLY while the piece-selection menu is actually open. Left-click is also the
  // always-on placement input (Player.UpdatePlacement); skipping the original then would
  // leave RightItem null and the ghost permanently missing => "can't place pieces".
  [HarmonyPatch(typeof(Hud), nameof(Hud.OnLeftClickPiece))]
  [HarmonyPrefix]
  private static bool Hud_OnLeftClickPiece_QuickToggle(Hud __instance, UIInputHandler ih) {
    if (AAABuildMenuPlugin.EnableEnhancedMenu.Value==Toggle.Off) return true;
    if (!EnhancedBuildMenu.IsInitialized) return true;

    try {
      // TryQuickToggle returns true when it handled the click, so the original runs only when it
      // did not. That keeps placement working while the menu is closed.
      return !EnhancedBuildMenu.TryQuickToggle(__instance, ih);
    } catch (Exception e) {
      AAABuildMenuPlugin.AAABuildMenuLogger.LogError($"Error in quick favorite/pin: {e.Message}");
      return true;
    }
  }

  // ---------------------------------------------------------------------
  // Grid-size swap: 3x5 (vanilla) vs N-column grid, for every row
  // ---------------------------------------------------------------------

  [HarmonyPatch(typeof(Hud), nameof(Hud.GetSelectedGrid))]
  [HarmonyPrefix]
  private static bool Hud_GetSelectedGrid_Override(Hud __instance, UIInputHandler ih, ref Vector2Int __result) {
    if (AAABuildMenuPlugin.EnableEnhancedMenu.Value==Toggle.Off) return true;
    if (!EnhancedBuildMenu.IsInitialized) return true;

    try {
      // Selected-grid lookup is replaced for every row so hover and click positions use the
      // N-column layout.
      __result = EnhancedBuildMenu.GetSelectedGridAll(__instance, ih);
      return false;
    } catch (Exception e) {
      AAABuildMenuPlugin.AAABuildMenuLogger.LogError($"Error in enhanced GetSelectedGrid: {e.Message}");
      return true;
    }
  }

  // ---------------------------------------------------------------------
  // Master-list capture + build usage tracking
  // ---------------------------------------------------------------------

  // Runs at the end of the game's UpdateAvailable rebuild — after PieceManager and
  // Jotunn — so m_availablePieces still holds every placement-valid piece even if a prior
  // ApplyFilter culled it. Snapshots that full valid set into the filter's master, then
  // immediately filters so the live list and Tab cycling reflect the active filters.
  [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
  [HarmonyPostfix]
  // Run after PieceManager/Jotunn: that's the last rebuild, which is order-independent (it
  // scans all placement-valid prefabs, not incrementally-added ones) yet still MERGES in
  // anything another plugin registered late — e.g. pickaxe transmutation recipes that Jotunn's
  // LoadAssets path can miss. Our grid relayout runs at Priority.Last in Awake, so it wins too.
  [HarmonyPriority(Priority.Low)]
  [HarmonyAfter(PieceManagerId, JotunnId)]
  private static void PieceTable_UpdateAvailable_CaptureMaster(PieceTable __instance) {
    if (AAABuildMenuPlugin.EnableEnhancedMenu.Value==Toggle.Off) return;
    if (!EnhancedBuildMenu.IsInitialized) return;

    try {
      Player player = Player.m_localPlayer;
      // Only the local player's active build table is captured, so the filter master never holds
      // another table's pieces.
      if (player != null && player.m_buildPieces == __instance) {
        EnhancedBuildMenu.CaptureMasterAndApply(player, __instance);
      }
    } catch (Exception e) {
      AAABuildMenuPlugin.AAABuildMenuLogger.LogError($"Error in PieceTable.UpdateAvailable: {e.Message}");
    }
  }

  [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece), [typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool)])]
  [HarmonyPostfix]
  private static void Player_PlacePiece_TrackUsage(Player __instance, Piece piece) {
    if (AAABuildMenuPlugin.EnableEnhancedMenu.Value==Toggle.Off) return;
    if (piece == null) return;

    try {
      // PlacePiece also runs for other players, so only the local player's placements are counted.
      if (__instance != Player.m_localPlayer) return;
      string prefabName = Utils.GetPrefabName(piece.gameObject);
      // The key is the prefab name, so clones and renamed instances all count under one entry.
      BuildMenuDataManager.IncrementUsageCount(prefabName);
      BuildMenuDataManager.AddRecentPiece(prefabName);
    } catch (Exception e) {
      AAABuildMenuPlugin.AAABuildMenuLogger.LogError($"Error tracking piece usage: {e.Message}");
    }
  }

  // ---------------------------------------------------------------------
  // PieceTable grid-indexing overrides (the actual N-column fix)
  // Vanilla GetPiece/GetPieceIndex/Right/Left/Up/Down all hardcode
  // `selectedPiece.x / 5` (a row-based 3x5 assumption), so they are patched
  // to the same `index = y * COLUMN_COUNT + x` formula UpdateAvailable uses.
  // ---------------------------------------------------------------------

  // True when the enhanced menu is driving a non-vanilla column count, i.e. the grid is
  // rendered index-as-index rather than the game's 5-wide rows. Patches no-op otherwise so
  // the everything-filtered-out guard in ApplyFilter still works in 3x5 and List mode.
  private static bool ShouldOverrideGrid() => EnhancedBuildMenu.Active && EnhancedBuildMenu.Columns != 15;

  [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.GetPiece), [typeof(Piece.PieceCategory), typeof(Vector2Int)])]
  [HarmonyPrefix]
  private static bool PieceTable_GetPiece_Override(PieceTable __instance, Piece.PieceCategory category, Vector2Int p, ref Piece __result) {
    if (!ShouldOverrideGrid()) return true;

    List<List<Piece>> available = __instance.m_availablePieces;
    // An empty outer list means no categories, so the lookup returns null rather than indexing out
    // of range.
    if (available.Count == 0) {
      __result = null;
      return false;
    }

    int catIdx = (int)category;
    // An out-of-range category falls back to the first list, so a category enum value past the
    // available lists still resolves.
    if (catIdx >= available.Count) catIdx = 0;

    List<Piece> pieces = available[catIdx];
    if (pieces.Count == 0) {
      __result = null;
      return false;
    }

    // Example: with 8 columns, p = (3, 2) gives index 2 * 8 + 3 = 19. An index outside the list
    // returns null instead of throwing.
    int index = p.y * EnhancedBuildMenu.Columns + p.x;
    __result = (index < 0 || index >= pieces.Count) ? null : pieces[index];
    return false;
  }

  [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.GetPieceIndex))]
  [HarmonyPrefix]
  private static bool PieceTable_GetPieceIndex_Override(
      PieceTable __instance,
      Piece p,
      ref Vector2Int index,
      ref int category,
      ref bool __result) {
    if (!ShouldOverrideGrid()) return true;

    int columns = EnhancedBuildMenu.Columns;
    string prefabName = Utils.GetPrefabName(p.gameObject);
    List<List<Piece>> available = __instance.m_availablePieces;

    // The search is by prefab name, not by reference, so a different instance of the same prefab
    // is still found. The first match wins.
    for (int i = 0; i < available.Count; i++) {
      List<Piece> piecesInCat = available[i];
      for (int j = 0; j < piecesInCat.Count; j++) {
        if (Utils.GetPrefabName(piecesInCat[j].gameObject) != prefabName) continue;

        // The category index is resolved from the piece's own category, not from the
        // array position we loop over above.
        category = -1;
        for (int k = 0; k < __instance.m_categories.Count; k++) {
          if (piecesInCat[j].m_category == __instance.m_categories[k]) {
            category = k;
            break;
          }
        }
        // A piece whose category is not in this table's categories returns false with a zero
        // index.
        if (category < 0) { index = Vector2Int.zero; __result = false; return false; }

        // Same formula UpdateAvailable uses to lay pieces out: index = y * COLUMN_COUNT + x.
        index = new Vector2Int(j % columns, j / columns);
        __result = true;
        return false;
      }
    }

    // A piece that is not present in any category returns false with category -1.
    index = Vector2Int.zero;
    category = -1;
    __result = false;
    return false;
  }

  // Both the keyboard (OnRight/OnLeft/OnDown/OnUp) and gamepad (OnXAxis/OnYAxis) paths go
  // through these four methods, so patching them covers keyboard nav, D-pad and right
  // stick nav all at once.
  [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.RightPiece))]
  [HarmonyPrefix]
  private static bool RightPiece_Override(PieceTable __instance) => Nav(__instance, 1, 0);

  [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.LeftPiece))]
  [HarmonyPrefix]
  private static bool LeftPiece_Override(PieceTable __instance) => Nav(__instance, -1, 0);

  [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.DownPiece))]
  [HarmonyPrefix]
  private static bool DownPiece_Override(PieceTable __instance) => Nav(__instance, 0, 1);

  [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpPiece))]
  [HarmonyPrefix]
  private static bool UpPiece_Override(PieceTable __instance) => Nav(__instance, 0, -1);

  private static bool Nav(PieceTable table, int dx, int dy) {
    if (!ShouldOverrideGrid()) return true;

    try {
      int catIdx = (int)table.GetSelectedCategory();
      // An out-of-range category leaves navigation to vanilla.
      if (catIdx < 0 || catIdx >= table.m_availablePieces.Count) return true;

      int count = table.m_availablePieces[catIdx].Count;
      // With zero or one piece there is nowhere to move, so the original is skipped and the
      // selection is left unchanged.
      if (count <= 1) return false;

      int columns = EnhancedBuildMenu.Columns;
      int rows = EnhancedBuildMenu.RowCount(count);

      var sel = table.m_selectedPiece[catIdx];
      if (dx != 0) {
        // Movement wraps around on each axis. Because x wraps over the full column count, the last
        // row can land on an empty cell past the last piece; GetPiece then returns null for that
        // cell.
        sel.x += dx;
        if (sel.x < 0) sel.x = columns - 1;
        else if (sel.x >= columns) sel.x = 0;
      }
      if (dy != 0) {
        sel.y += dy;
        // Rows come from RowCount(count), so vertical wrap covers only the rows that hold pieces.
        if (sel.y < 0) sel.y = rows - 1;
        else if (sel.y >= rows) sel.y = 0;
      }
      // Vector2Int is a struct, so the changed copy has to be written back into the array.
      table.m_selectedPiece[catIdx] = sel;
      return false;
    } catch (Exception e) {
      AAABuildMenuPlugin.AAABuildMenuLogger.LogError($"Error in piece nav: {e.Message}");
      return true;
    }
  }
}
