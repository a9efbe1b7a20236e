/*
 * Sets up the mod when BepInEx loads it. Awake keeps the logger, binds every setting to its
 * section and key in the plugin's config file, loads the English strings from an embedded
 * resource, and then applies every Harmony patch in this assembly. The bound entries live in
 * static fields, so other classes read current values after Awake has run and find null before it.
 * Toggle and the other enums are the value types of those settings, and the two extension classes
 * turn a Toggle or a KeyboardShortcut into a bool.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AAABuildMenu;

/// <summary>
/// The mod's entry point: binds the settings, registers the English strings and applies the patches
/// in <see cref="EnhancedBuildMenuPatches"/>.
/// </summary>
[BepInPlugin(ModGUID, ModName, ModVersion)]
[BepInDependency("org.bepinex.helpers.PieceManager", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.SoftDependency)]
public class AAABuildMenuPlugin : BaseUnityPlugin {
  internal const string ModName = "AAABuildMenu";
  internal const string ModVersion = "1.0.0";
  /// <summary>
  /// The GUID identifies the plugin to BepInEx, which names its config file after it, and it is
  /// also the Harmony id below.
  /// </summary>
  public const string ModGUID = "aaa.AAABuildMenu";

  private readonly Harmony _harmony = new(ModGUID);

  /// <summary>
  /// Set from Logger at the start of Awake; null before then.
  /// </summary>
  public static ManualLogSource AAABuildMenuLogger;

  /// <summary>
  /// Switches use On/Off instead of bool; read them with IsOn or IsOff below.
  /// </summary>
  public enum Toggle {
    Off,
    On
  }

  // The sort button cycles these in declaration order.
  public enum PieceSortMode {
    Vanilla,
    Alphabetical,
    Cost,
    UsageFrequency
  }

  /// <summary>
  /// Which corner of a piece icon gets the pin badge, chosen by PinIndicatorCorner.
  /// </summary>
  public enum IndicatorCorner {
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight
  }

  /// <summary>
  /// The screen point the pin tracker is anchored to, chosen by PinTrackerAnchor.
  /// </summary>
  public enum ScreenAnchor {
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight
  }

  public enum TrackerFormat {
    Lines,
    Compact
  }

  // General
  public static ConfigEntry<Toggle> EnableEnhancedMenu;
  public static ConfigEntry<Toggle> EnableSearch;
  public static ConfigEntry<Toggle> EnableFilters;
  public static ConfigEntry<Toggle> ShowMatchCount;
  public static ConfigEntry<Toggle> EnableResize;
  public static ConfigEntry<Toggle> EnableRecentFilter;
  public static ConfigEntry<Toggle> SearchAllCategories;
  public static ConfigEntry<PieceSortMode> DefaultSortMode;
  public static ConfigEntry<float> IconScale;
  public static ConfigEntry<int> MaxRecentItems;
  public static ConfigEntry<Toggle> ShowKeyHints;

  // Favorites
  public static ConfigEntry<Toggle> FavoritesPerCharacter;
  public static ConfigEntry<Toggle> ShowFavoriteStar;
  public static ConfigEntry<Color> FavoriteBorderColor;
  public static ConfigEntry<Color> PinnedBorderColor;

  // Keys
  public static ConfigEntry<KeyboardShortcut> QuickFavoriteModifier;
  public static ConfigEntry<KeyboardShortcut> QuickPinModifier;
  public static ConfigEntry<KeyboardShortcut> FocusSearchKey;

  // Pinning
  public static ConfigEntry<Toggle> EnablePinning;
  public static ConfigEntry<Toggle> ShowPinIndicator;
  public static ConfigEntry<string> PinIndicatorSymbol;
  public static ConfigEntry<Color> PinIndicatorColor;
  public static ConfigEntry<float> PinIndicatorSize;
  public static ConfigEntry<IndicatorCorner> PinIndicatorCorner;
  public static ConfigEntry<ScreenAnchor> PinTrackerAnchor;
  public static ConfigEntry<Vector2> PinTrackerOffset;
  public static ConfigEntry<TrackerFormat> PinTrackerFormat;
  public static ConfigEntry<float> PinTrackerScale;
  public static ConfigEntry<Toggle> PinTrackerOnlyInBuildMenu;

  // Window
  public static ConfigEntry<Vector2> WindowSizeOffset;
  public static ConfigEntry<Vector2> WindowPosOffset;

  // Materials
  public static ConfigEntry<Toggle> ShowMaterialChips;
  public static ConfigEntry<int> MaterialChipCount;

  // Data written by BuildMenuDataManager
  public static ConfigEntry<string> SerializedFavorites;
  public static ConfigEntry<string> SerializedPinned;
  public static ConfigEntry<string> SerializedUsageStats;
  public static ConfigEntry<string> SerializedRecents;

  /// <summary>
  /// Each Bind takes the value saved under that section and key, or the default if there is none,
  /// so renaming a section or key drops a user's saved value.
  /// </summary>
  public void Awake() {
    AAABuildMenuLogger = Logger;

    EnableEnhancedMenu = Config.Bind("General", "EnableEnhancedMenu", Toggle.On,
        "Replace the build menu with the enhanced grid. Off leaves the game's menu as it is.");
    EnableSearch = Config.Bind("General", "EnableSearch", Toggle.On,
        "Show the search bar. Words match name, prefab, station, resource or station upgrade; n: r: s: su: narrow a word.");
    EnableFilters = Config.Bind("General", "EnableFilters", Toggle.On, "Show the filter buttons.");
    ShowMatchCount = Config.Bind("General", "ShowMatchCount", Toggle.On, "Show how many pieces the view holds.");
    EnableResize = Config.Bind("General", "EnableResize", Toggle.On, "Show the grips that resize and move the menu.");
    EnableRecentFilter = Config.Bind("General", "EnableRecentFilter", Toggle.On, "Show the Recent filter button.");
    SearchAllCategories = Config.Bind("General", "SearchAllCategories", Toggle.On,
        "While a search or filter is set, show matches from every category, and show the All button.");
    DefaultSortMode = Config.Bind("General", "DefaultSortMode", PieceSortMode.Vanilla, "The order of the pieces.");
    // AcceptableValueRange keeps the scale between 0.5 and 2; an out-of-range value is clamped
    // rather than refused.
    IconScale = Config.Bind("General", "IconScale", 1f,
        new ConfigDescription("Size of the piece icons.", new AcceptableValueRange<float>(0.5f, 2f)));
    // No range is attached here, so any integer read from the file is taken as is.
    MaxRecentItems = Config.Bind("General", "MaxRecentItems", 20, "How many recently placed pieces are kept.");
    ShowKeyHints = Config.Bind("General", "ShowKeyHints", Toggle.On, "Show the extra key hints above the build hints.");

    FavoritesPerCharacter = Config.Bind("Favorites", "FavoritesPerCharacter", Toggle.On,
        "Keep favorites and pins per character. Off shares one set across characters.");
    ShowFavoriteStar = Config.Bind("Favorites", "ShowFavoriteStar", Toggle.On, "Show the star badge on the hovered piece.");
    FavoriteBorderColor = Config.Bind("Favorites", "FavoriteBorderColor", new Color(1f, 0.84f, 0f, 1f),
        "Border colour of favorite pieces.");
    PinnedBorderColor = Config.Bind("Favorites", "PinnedBorderColor", new Color(0.3f, 0.8f, 1f, 1f),
        "Border colour of pinned pieces.");

    // A shortcut with only a main key: IsKeyHeld is true whenever Left Alt is held, whatever else
    // is down.
    QuickFavoriteModifier = Config.Bind("Keys", "QuickFavoriteModifier", new KeyboardShortcut(KeyCode.LeftAlt),
        "Hold while left-clicking a piece to toggle it as a favorite.");
    QuickPinModifier = Config.Bind("Keys", "QuickPinModifier", new KeyboardShortcut(KeyCode.LeftControl),
        "Hold while left-clicking a piece to pin its recipe.");
    // Main key F with Left Control as its modifier: IsKeyDown fires on the frame F goes down while
    // Left Control is held.
    FocusSearchKey = Config.Bind("Keys", "FocusSearchKey", new KeyboardShortcut(KeyCode.F, KeyCode.LeftControl),
        "Puts the cursor in the search bar while the build menu is open.");

    EnablePinning = Config.Bind("Pinning", "EnablePinning", Toggle.On, "Allow pinning recipes to the tracker.");
    ShowPinIndicator = Config.Bind("Pinning", "ShowPinIndicator", Toggle.On, "Show the pin badge on pinned and hovered pieces.");
    PinIndicatorSymbol = Config.Bind("Pinning", "PinIndicatorSymbol", "P", "The pin badge's symbol.");
    PinIndicatorColor = Config.Bind("Pinning", "PinIndicatorColor", new Color(1f, 0.55f, 0.2f, 1f), "The pin badge's colour.");
    PinIndicatorSize = Config.Bind("Pinning", "PinIndicatorSize", 18f, "The pin badge's font size.");
    PinIndicatorCorner = Config.Bind("Pinning", "PinIndicatorCorner", IndicatorCorner.TopLeft, "The icon corner of the pin badge.");
    PinTrackerAnchor = Config.Bind("Pinning", "PinTrackerAnchor", ScreenAnchor.MiddleLeft, "Where the pinned-recipe tracker sits.");
    PinTrackerOffset = Config.Bind("Pinning", "PinTrackerOffset", Vector2.zero, "The tracker's offset from its anchor; dragging sets it.");
    PinTrackerFormat = Config.Bind("Pinning", "PinTrackerFormat", TrackerFormat.Lines,
        "Lines: one line per resource. Compact: the counts beside the piece name.");
    PinTrackerScale = Config.Bind("Pinning", "PinTrackerScale", 1f,
        new ConfigDescription("Size of the tracker.", new AcceptableValueRange<float>(0.6f, 2f)));
    PinTrackerOnlyInBuildMenu = Config.Bind("Pinning", "PinTrackerOnlyInBuildMenu", Toggle.Off,
        "Show the tracker only while the build menu is open.");

    WindowSizeOffset = Config.Bind("Window", "WindowSizeOffset", Vector2.zero, "The menu's size beyond the game's; the resize grip sets it.");
    WindowPosOffset = Config.Bind("Window", "WindowPosOffset", Vector2.zero, "The menu's offset from its place; the move grip sets it.");

    ShowMaterialChips = Config.Bind("Materials", "ShowMaterialChips", Toggle.On,
        "List the most used materials first in the materials dropdown.");
    MaterialChipCount = Config.Bind("Materials", "MaterialChipCount", 8,
        new ConfigDescription("How many common materials are listed.", new AcceptableValueRange<int>(1, 30)));

    // These four strings start empty and hold the mod's own saved data rather than user choices.
    SerializedFavorites = Config.Bind("Data", "SerializedFavorites", "", "Saved favorites. Written by the mod.");
    SerializedPinned = Config.Bind("Data", "SerializedPinned", "", "Saved pins. Written by the mod.");
    SerializedUsageStats = Config.Bind("Data", "SerializedUsageStats", "", "Saved usage counts. Written by the mod.");
    SerializedRecents = Config.Bind("Data", "SerializedRecents", "", "Saved recent pieces. Written by the mod.");

    // The strings are registered before the patches are applied, so they exist before any patched
    // game method runs.
    RegisterEnglish();
    _harmony.PatchAll(Assembly.GetExecutingAssembly());
  }

  // Reads the "key: value" lines of the embedded English strings; a quoted value keeps its spaces.
  private static void RegisterEnglish() {
    using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AAABuildMenu.Translations.English.yml");
    using StreamReader reader = new(stream);
    // The resource name must match the embedded file exactly; a missing resource gives a null
    // stream, which StreamReader rejects. Splitting on the newline alone leaves a carriage return
    // on CRLF lines, which the Trim calls below remove.
    foreach (string line in reader.ReadToEnd().Split('\n')) {
      // colon <= 0 skips lines with no colon and lines starting with one; comment lines are
      // skipped even when they hold a colon. Only the first colon splits, so a: b: c gives key a
      // and value b: c.
      int colon = line.IndexOf(':');
      if (colon <= 0 || line.TrimStart().StartsWith("#")) continue;
      string value = line.Substring(colon + 1).Trim();
      // One pair of outer quotes is removed after trimming, so a quoted value with inner leading
      // or trailing spaces keeps those spaces; escapes are not interpreted.
      if (value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\"")) value = value.Substring(1, value.Length - 2);
      Localization.instance.AddWord(line.Substring(0, colon).Trim(), value);
    }
  }
}

public static class ToggleExtensions {
  public static bool IsOn(this AAABuildMenuPlugin.Toggle value) => value == AAABuildMenuPlugin.Toggle.On;
  public static bool IsOff(this AAABuildMenuPlugin.Toggle value) => value == AAABuildMenuPlugin.Toggle.Off;
}

public static class KeyboardExtensions {
  // The main key went down this frame while each modifier is held; an unbound shortcut never fires.
  public static bool IsKeyDown(this KeyboardShortcut shortcut) {
    // Modifiers.All is true for an empty list, so a shortcut without modifiers fires on its main
    // key alone; extra keys held do not block it, so Ctrl+Shift+F still counts as Ctrl+F.
    return shortcut.MainKey != KeyCode.None && Input.GetKeyDown(shortcut.MainKey) && shortcut.Modifiers.All(Input.GetKey);
  }

  // The main key and every modifier are held.
  public static bool IsKeyHeld(this KeyboardShortcut shortcut) {
    // Unlike IsKeyDown, true on every frame the keys stay down.
    return shortcut.MainKey != KeyCode.None && Input.GetKey(shortcut.MainKey) && shortcut.Modifiers.All(Input.GetKey);
  }
}
