using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AAABuildMenu;

/// <summary>
/// Manages persistent data storage for build menu enhancements (favorites, pins, usage statistics)
/// Uses BepInEx configuration system for persistent storage
/// </summary>
public static class BuildMenuDataManager
{
  /// <summary>
  /// Event fired when pinned pieces change
  /// </summary>
  public static event Action? PinnedChanged;

  #region Data Storage

  // Favorites storage
  private static Dictionary<string, HashSet<string>> _characterFavorites = new();
  private static HashSet<string> _globalFavorites = new();

  // Pinned storage
  private static Dictionary<string, HashSet<string>> _characterPinned = new();
  private static HashSet<string> _globalPinned = new();

  // Usage statistics
  private static Dictionary<string, int> _usageStats = new();

  // Recent pieces storage (MRU list per character)
  private static Dictionary<string, List<string>> _characterRecent = new();

  private static bool _isInitialized = false;

  #endregion

  #region Initialization

  /// <summary>
  /// Initialize the data manager and load all saved data
  /// </summary>
  public static void Initialize()
  {
    // Runs the loaders once; if any loader throws past its own catch, the flag stays false and the
    // next access tries again.
    if (_isInitialized)
      return;

    try
    {
      LoadFavorites();
      LoadPinned();
      LoadUsageStats();
      LoadRecents();
      // Set only after every loader has run.
      _isInitialized = true;
      AAABuildMenuPlugin.AAABuildMenuLogger.LogInfo("BuildMenuDataManager initialized");
    }
    catch (Exception ex)
    {
      AAABuildMenuPlugin.AAABuildMenuLogger.LogError($"Error initializing BuildMenuDataManager: {ex.Message}");
    }
  }

  #endregion

  #region Favorites System

  /// <summary>
  /// Gets the current character name for per-character storage
  /// </summary>
  private static string GetCurrentCharacterName()
  {
    if (Player.m_localPlayer != null)
    {
      return Player.m_localPlayer.GetPlayerName();
    }
    // Used as the key whenever no local player exists, so data recorded before a player loads is
    // stored under "global" in the per-character maps.
    return "global";
  }

  /// <summary>
  /// Gets the current favorites set based on per-character setting
  /// </summary>
  public static HashSet<string> CurrentFavorites
  {
    get
    {
      // Loads lazily on first access, so callers need not call Initialize first.
      if (!_isInitialized) Initialize();

      if (AAABuildMenuPlugin.FavoritesPerCharacter.Value == AAABuildMenuPlugin.Toggle.On)
      {
        var characterName = GetCurrentCharacterName();
        // Creates an empty set for a new character so callers can add to the returned set
        // directly; the set returned is the live one, so changes land in storage.
        if (!_characterFavorites.ContainsKey(characterName))
        {
          _characterFavorites[characterName] = new HashSet<string>();
        }
        return _characterFavorites[characterName];
      }
      return _globalFavorites;
    }
  }

  /// <summary>
  /// Checks if a piece is favorited
  /// </summary>
  public static bool IsFavorite(string pieceName)
  {
    if (string.IsNullOrEmpty(pieceName)) return false;
    return CurrentFavorites.Contains(pieceName);
  }
  public static void ClearAllFavorites()
  {
    if (!_isInitialized) Initialize();

    // Clears only the active set; other characters' favorites stay.
    CurrentFavorites.Clear();
    SaveFavorites();

    // Refresh the build menu
    EnhancedBuildMenu.NeedsRefresh = true;

    AAABuildMenuPlugin.AAABuildMenuLogger.LogInfo($"Cleared all favorites");
  }
  /// <summary>
  /// Toggles favorite status for a piece
  /// </summary>
  public static void ToggleFavorite(string pieceName)
  {
    if (string.IsNullOrEmpty(pieceName)) return;

    var favorites = CurrentFavorites;

    if (favorites.Contains(pieceName))
    {
      favorites.Remove(pieceName);
      AAABuildMenuPlugin.AAABuildMenuLogger.LogDebug($"Removed favorite: {pieceName}");
    }
    else
    {
      favorites.Add(pieceName);
      AAABuildMenuPlugin.AAABuildMenuLogger.LogDebug($"Added favorite: {pieceName}");
    }

    SaveFavorites();
  }

  /// <summary>
  /// Saves favorites to BepInEx configuration
  /// </summary>
  public static void SaveFavorites()
  {
    try
    {
      var dataToSerialize = new List<string>();

      // Both modes are written, so switching FavoritesPerCharacter and saving keeps the stored data
      // of the other mode.
      // Save per-character favorites
      foreach (var kvp in _characterFavorites)
      {
        if (kvp.Value.Count > 0)
        {
          var data = $"{kvp.Key}:{string.Join(",", kvp.Value)}";
          dataToSerialize.Add(data);
        }
      }

      // Save global favorites
      if (_globalFavorites.Count > 0)
      {
        dataToSerialize.Add(string.Join(",", _globalFavorites));
      }

      AAABuildMenuPlugin.SerializedFavorites.Value = string.Join("|", dataToSerialize);
      AAABuildMenuPlugin.AAABuildMenuLogger.LogDebug($"Saved {dataToSerialize.Count} favorite entries");
    }
    catch (Exception ex)
    {
      AAABuildMenuPlugin.AAABuildMenuLogger.LogError($"Error saving favorites: {ex.Message}");
    }
  }

  /// <summary>
  /// Loads favorites from BepInEx configuration
  /// </summary>
  public static void LoadFavorites()
  {
    try
    {
      _characterFavorites.Clear();
      _globalFavorites.Clear();

      var data = AAABuildMenuPlugin.SerializedFavorites.Value;
      if (string.IsNullOrEmpty(data))
      {
        AAABuildMenuPlugin.AAABuildMenuLogger.LogDebug("No saved favorites found");
        return;
      }

      var entries = data.Split('|');
      foreach (var entry in entries)
      {
        if (string.IsNullOrEmpty(entry)) continue;

        // Any entry containing ':' is read as per-character, so global entries depend on piece
        // names never containing ':'.
        if (entry.Contains(":"))
        {
          // Per-character format: "CharacterName:Item1,Item2,Item3"
          var parts = entry.Split(new[] { ':' }, 2);
          if (parts.Length == 2)
          {
            var characterName = parts[0];
            var items = parts[1].Split(',');

            if (!_characterFavorites.ContainsKey(characterName))
            {
              _characterFavorites[characterName] = new HashSet<string>();
            }

            foreach (var item in items)
            {
              if (!string.IsNullOrEmpty(item))
              {
                _characterFavorites[characterName].Add(item.Trim());
              }
            }
          }
        }
        else
        {
          // Global format: "Item1,Item2,Item3"
          var items = entry.Split(',');
          foreach (var item in items)
          {
            if (!string.IsNullOrEmpty(item))
            {
              _globalFavorites.Add(item.Trim());
            }
          }
        }
      }

      // Counts the loaded favorites of both modes together.
      var totalFavorites = _characterFavorites.Sum(kvp => kvp.Value.Count) + _globalFavorites.Count;
      AAABuildMenuPlugin.AAABuildMenuLogger.LogInfo($"Loaded {totalFavorites} favorites");
    }
    catch (Exception ex)
    {
      AAABuildMenuPlugin.AAABuildMenuLogger.LogError($"Error loading favorites: {ex.Message}");
    }
  }

  #endregion

  #region Pinned Pieces System

  /// <summary>
  /// Gets the current pinned set based on per-character setting
  /// </summary>
  public static HashSet<string> CurrentPinned
  {
    get
    {
      if (!_isInitialized) Initialize();

      // Pins follow the favorites per-character setting and have no setting of their own.
      if (AAABuildMenuPlugin.FavoritesPerCharacter.Value == AAABuildMenuPlugin.Toggle.On) // Reuse same setting
      {
        var characterName = GetCurrentCharacterName();
        if (!_characterPinned.ContainsKey(characterName))
        {
          _characterPinned[characterName] = new HashSet<string>();
        }
        return _characterPinned[characterName];
      }
      return _globalPinned;
    }
  }

  /// <summary>
  /// Checks if a piece is pinned
  /// </summary>
  public static bool IsPinned(string pieceName)
  {
    if (string.IsNullOrEmpty(pieceName)) return false;
    return CurrentPinned.Contains(pieceName);
  }

  /// <summary>
  /// Gets the list of pinned piece names
  /// </summary>
  public static List<string> GetPinnedPieceNames()
  {
    return CurrentPinned.ToList();
  }

  /// <summary>
  /// Toggles pinned status for a piece
  /// </summary>
  public static void TogglePinned(string pieceName)
  {
    if (string.IsNullOrEmpty(pieceName)) return;

    var pinned = CurrentPinned;

    // Remove returns false when the piece was not pinned, so one call tests and toggles.
    if (!pinned.Remove(pieceName))
    {
      pinned.Add(pieceName);
    }

    SavePinned();
    // Raised after saving so listeners see the stored state.
    PinnedChanged?.Invoke();
  }

  /// <summary>
  /// Clears all pinned pieces
  /// </summary>
  public static void ClearPinned()
  {
    // Clears only the current set: one character's pins in per-character mode, or the shared set
    // otherwise.
    var pinned = CurrentPinned;
    pinned.Clear();
    SavePinned();
    PinnedChanged?.Invoke();
  }



  /// <summary>
  /// Saves pinned pieces to BepInEx configuration
  /// </summary>
  public static void SavePinned()
  {
    try
    {
      // Like favorites, both modes are written, so switching the setting loses no pins.
      var data = string.Join("|", new[] { SerializePerCharacter(_characterPinned), SerializeGlobal(_globalPinned) }
          .Where(part => part.Length > 0));

      AAABuildMenuPlugin.SerializedPinned.Value = data;
    }
    catch (Exception ex)
    {
      AAABuildMenuPlugin.AAABuildMenuLogger.LogError($"Error saving pinned: {ex.Message}");
    }
  }

  /// <summary>
  /// Loads pinned pieces from BepInEx configuration
  /// </summary>
  public static void LoadPinned()
  {
    try
    {
      _characterPinned.Clear();
      _globalPinned.Clear();

      var data = AAABuildMenuPlugin.SerializedPinned.Value;
      DeserializeSets(data, _characterPinned, _globalPinned);
    }
    catch (Exception ex)
    {
      AAABuildMenuPlugin.AAABuildMenuLogger.LogError($"Error loading pinned: {ex.Message}");
    }
  }

  #endregion

  #region Usage Tracking

  /// <summary>
  /// Gets the usage count for a piece
  /// </summary>
  public static int GetUsageCount(string pieceName)
  {
    if (string.IsNullOrEmpty(pieceName)) return 0;
    return _usageStats.ContainsKey(pieceName) ? _usageStats[pieceName] : 0;
  }

  /// <summary>
  /// Increments the usage count for a piece
  /// </summary>
  public static void IncrementUsageCount(string pieceName)
  {
    if (string.IsNullOrEmpty(pieceName)) return;

    if (!_usageStats.ContainsKey(pieceName))
    {
      _usageStats[pieceName] = 0;
    }

    _usageStats[pieceName]++;

    // Save periodically (every 10 uses to reduce I/O)
    if (_usageStats[pieceName] % 10 == 0)
    {
      SaveUsageStats();
    }
  }

  /// <summary>
  /// Saves usage statistics to BepInEx configuration
  /// </summary>
  public static void SaveUsageStats()
  {
    try
    {
      if (_usageStats.Count == 0)
      {
        AAABuildMenuPlugin.SerializedUsageStats.Value = "{}";
        return;
      }

      // Keys are written between quotes without escaping, so a piece name holding a comma, colon
      // or quote does not read back as the same key.
      var items = _usageStats.Select(kvp => $"\"{kvp.Key}\":{kvp.Value}");
      var jsonData = "{" + string.Join(",", items) + "}";

      AAABuildMenuPlugin.SerializedUsageStats.Value = jsonData;
      AAABuildMenuPlugin.AAABuildMenuLogger.LogDebug($"Saved usage stats for {_usageStats.Count} pieces");
    }
    catch (Exception ex)
    {
      AAABuildMenuPlugin.AAABuildMenuLogger.LogError($"Error saving usage stats: {ex.Message}");
    }
  }

  /// <summary>
  /// Loads usage statistics from BepInEx configuration
  /// </summary>
  public static void LoadUsageStats()
  {
    try
    {
      _usageStats.Clear();

      var data = AAABuildMenuPlugin.SerializedUsageStats.Value;
      if (string.IsNullOrEmpty(data) || data == "{}")
      {
        AAABuildMenuPlugin.AAABuildMenuLogger.LogDebug("No saved usage stats found");
        return;
      }

      // Simple JSON parsing for our specific format: {"key":value,"key2":value2}
      data = data.Trim(new char[] { '{', '}' });
      var pairs = data.Split(',');

      foreach (var pair in pairs)
      {
        if (string.IsNullOrEmpty(pair)) continue;

        // A pair that splits into anything other than exactly two parts is skipped, as is a value
        // int.TryParse rejects; e.g. "\"a\":3" gives key a, value 3.
        var parts = pair.Split(':');
        if (parts.Length == 2)
        {
          var key = parts[0].Trim('"', ' ');
          if (int.TryParse(parts[1], out int value))
          {
            _usageStats[key] = value;
          }
        }
      }

      AAABuildMenuPlugin.AAABuildMenuLogger.LogInfo($"Loaded usage stats for {_usageStats.Count} pieces");
    }
    catch (Exception ex)
    {
      AAABuildMenuPlugin.AAABuildMenuLogger.LogError($"Error loading usage stats: {ex.Message}");
    }
  }

  #endregion

  #region Recent Pieces System

  /// <summary>
  /// Record a newly selected piece in the Recent list for the current character
  /// </summary>
  public static void AddRecentPiece(string pieceName)
  {
    if (string.IsNullOrEmpty(pieceName)) return;

    var character = GetCurrentCharacterName();
    if (!_characterRecent.TryGetValue(character, out var list))
    {
      list = _characterRecent[character] = new List<string>();
    }

    // Move to front / dedupe
    list.Remove(pieceName);
    // Removing first, then inserting at index 0, keeps each name at most once and puts the latest
    // pick at the front; picking an existing item again only moves it.
    list.Insert(0, pieceName);

    // Clamped to at least 1 so a zero or negative MaxRecentItems setting still keeps the newest
    // piece; e.g. a setting of 0 becomes cap 1.
    var cap = Mathf.Max(1, AAABuildMenuPlugin.MaxRecentItems.Value);
    if (list.Count > cap)
    {
      // Trims the oldest entries from the tail; with cap 5 and 6 items, RemoveRange(5, 1) drops
      // the last one.
      list.RemoveRange(cap, list.Count - cap);
    }
  }

  /// <summary>
  /// Writes every character's recent list, since recents are always per character and have no
  /// global mode.
  /// </summary>
  public static void SaveRecents()
  {
    try
    {
      var serialized = new List<string>();
      foreach (var kvp in _characterRecent)
      {
        if (kvp.Value.Count > 0)
        {
          serialized.Add($"{kvp.Key}:{string.Join(",", kvp.Value)}");
        }
      }
      AAABuildMenuPlugin.SerializedRecents.Value = string.Join("|", serialized);
    }
    catch (Exception ex)
    {
      AAABuildMenuPlugin.AAABuildMenuLogger.LogError($"Error saving recents: {ex.Message}");
    }
  }

  public static void LoadRecents()
  {
    try
    {
      _characterRecent.Clear();
      var data = AAABuildMenuPlugin.SerializedRecents.Value;
      if (string.IsNullOrEmpty(data)) return;

      var cap = Mathf.Max(1, AAABuildMenuPlugin.MaxRecentItems.Value);

      foreach (var entry in data.Split('|'))
      {
        if (string.IsNullOrEmpty(entry)) continue;
        if (!entry.Contains(":")) continue;

        var parts = entry.Split(new[] { ':' }, 2);
        if (parts.Length != 2) continue;

        var character = parts[0];
        // Names are trimmed and blanks dropped before the cap is applied, so empty slots do not
        // use up space in the list.
        var items = parts[1]
            .Split(',')
            .Select(p => p.Trim())
            .Where(p => !string.IsNullOrEmpty(p))
            .Take(cap)
            .ToList();
        // A character name repeated across entries keeps only the last entry read.
        _characterRecent[character] = items;
      }
    }
    catch (Exception ex)
    {
      AAABuildMenuPlugin.AAABuildMenuLogger.LogError($"Error loading recents: {ex.Message}");
    }
  }

  public static List<string> GetRecentPieces()
  {
    var character = GetCurrentCharacterName();
    if (!_characterRecent.TryGetValue(character, out var list))
    {
      return new List<string>();
    }
    // Returns a copy so callers cannot reorder or trim the stored list.
    return new List<string>(list);
  }

  public static bool IsRecent(string pieceName)
  {
    if (string.IsNullOrEmpty(pieceName)) return false;
    // Builds a fresh copy on every call, so cost grows with the list length.
    var recent = GetRecentPieces();
    return recent.Contains(pieceName);
  }
  #endregion

  #region Utility Methods

  /// <summary>
  /// Deserializes HashSets from pipe-delimited data
  /// </summary>
  private static void DeserializeSets(string data, Dictionary<string, HashSet<string>> perCharacter, HashSet<string> global)
  {
    if (string.IsNullOrEmpty(data)) return;

    var entries = data.Split('|');
    foreach (var entry in entries)
    {
      if (string.IsNullOrEmpty(entry)) continue;

      if (entry.Contains(":"))
      {
        // Per-character format: "CharacterName:Item1,Item2,Item3"
        var parts = entry.Split(new[] { ':' }, 2);
        if (parts.Length == 2)
        {
          var characterName = parts[0];
          var items = parts[1].Split(',');

          if (!perCharacter.ContainsKey(characterName))
          {
            perCharacter[characterName] = new HashSet<string>();
          }

          foreach (var item in items)
          {
            if (!string.IsNullOrEmpty(item))
            {
              perCharacter[characterName].Add(item.Trim());
            }
          }
        }
      }
      else
      {
        // Global format: "Item1,Item2,Item3"
        var items = entry.Split(',');
        foreach (var item in items)
        {
          if (!string.IsNullOrEmpty(item))
          {
            global.Add(item.Trim());
          }
        }
      }
    }
  }

  /// <summary>
  /// Serializes per-character dictionary to pipe-delimited text
  /// </summary>
  private static string SerializePerCharacter(Dictionary<string, HashSet<string>> data)
  {
    var serialized = new List<string>();
    foreach (var kvp in data)
    {
      if (kvp.Value.Count > 0)
      {
        // Empty sets are skipped, so characters without pins do not appear in the saved text.
        var entry = $"{kvp.Key}:{string.Join(",", kvp.Value)}";
        serialized.Add(entry);
      }
    }
    return string.Join("|", serialized);
  }

  /// <summary>
  /// Serializes global set to comma-delimited text
  /// </summary>
  private static string SerializeGlobal(HashSet<string> data)
  {
    // An empty set yields an empty string, which loading treats as having no data.
    return data.Count > 0 ? string.Join(",", data) : "";
  }

  /// <summary>
  /// Save all build menu data (call this periodically or on certain events)
  /// </summary>
  public static void SaveAllData()
  {
    try
    {
      // Each save catches its own errors, so one failing does not stop the ones after it.
      SaveFavorites();
      SavePinned();
      SaveUsageStats();
      SaveRecents();
      AAABuildMenuPlugin.AAABuildMenuLogger.LogInfo("Saved all build menu data");
    }
    catch (Exception ex)
    {
      AAABuildMenuPlugin.AAABuildMenuLogger.LogError($"Error saving build menu data: {ex.Message}");
    }
  }

  #endregion
}
