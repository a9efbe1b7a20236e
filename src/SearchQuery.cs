/*
 * Turns search text into lowercase token lists and tests pieces against them. Parse splits on
 * whitespace and sorts each token into one list by prefix. Matches then requires every token in
 * every list to hit its own fields, so tokens combine with AND. For example "iron r:wood" keeps a
 * piece only if some searched field contains "iron" and one of its resources contains "wood".
 */
using System;
using System.Collections.Generic;

namespace AAABuildMenu;

// Parsed search text. Plain words match name, prefab, station, resource or station upgrade;
// prefixed words narrow the match: "n:" name, "r:" resource, "s:" station, "su:" station upgrade.
public struct SearchQuery {
  /// <summary>
  /// Unprefixed tokens; each may match any of the searched fields.
  /// </summary>
  private List<string> _general;
  private List<string> _name;
  private List<string> _resource;
  private List<string> _station;
  private List<string> _stationUpgrade;

  /// <summary>
  /// True when parsing produced no tokens, as for null, empty or whitespace-only text.
  /// </summary>
  public bool IsEmpty;

  public static SearchQuery Parse(string text) {
    SearchQuery query = new SearchQuery {
        _general = new List<string>(),
        _name = new List<string>(),
        _resource = new List<string>(),
        _station = new List<string>(),
        _stationUpgrade = new List<string>()
    };

    if (!string.IsNullOrWhiteSpace(text)) {
      // An empty separator array makes Split break on whitespace; lowercasing here pairs with the
      // lowercased fields in Matches.
      foreach (string token in text.ToLowerInvariant().Split(new char[0], StringSplitOptions.RemoveEmptyEntries)) {
        // There is no length check here, so a bare "su:" adds an empty token, which matches any
        // station upgrade.
        if (token.StartsWith("su:")) {
          query._stationUpgrade.Add(token.Substring(3));
        } else if (token.Length > 2 && token.StartsWith("r:")) {
          query._resource.Add(token.Substring(2));
        } else if (token.Length > 2 && token.StartsWith("s:")) {
          query._station.Add(token.Substring(2));
        } else if (token.Length > 2 && token.StartsWith("n:")) {
          query._name.Add(token.Substring(2));
        } else {
          query._general.Add(token);
        }
      }
    }

    query.IsEmpty = query._general.Count == 0 &&
        query._name.Count == 0 &&
        query._resource.Count == 0 &&
        query._station.Count == 0 &&
        query._stationUpgrade.Count == 0;
    return query;
  }

  public bool Matches(Piece piece) {
    string prefabName = Utils.GetPrefabName(piece.gameObject).ToLowerInvariant();
    string displayName = Localization.instance.Localize(piece.m_name).ToLowerInvariant();
    string stationName = piece.m_craftingStation != null
        ? Localization.instance.Localize(piece.m_craftingStation.m_name).ToLowerInvariant()
        : "";

    // A general token passes if any one field contains it; the piece fails at the first token that
    // none contains.
    foreach (string token in _general) {
      if (!prefabName.Contains(token) &&
          !displayName.Contains(token) &&
          !stationName.Contains(token) &&
          !ResourceMatches(piece, token) &&
          !StationUpgradeMatches(piece, token)) {
        return false;
      }
    }

    foreach (string token in _name) {
      if (!prefabName.Contains(token) && !displayName.Contains(token)) return false;
    }

    foreach (string token in _resource) {
      if (!ResourceMatches(piece, token)) return false;
    }

    foreach (string token in _station) {
      if (!stationName.Contains(token)) return false;
    }

    foreach (string token in _stationUpgrade) {
      if (!StationUpgradeMatches(piece, token)) return false;
    }

    return true;
  }

  // A piece that is itself an upgrade for a crafting station; an empty token matches any upgrade.
  private static bool StationUpgradeMatches(Piece piece, string token) {
    StationExtension extension = piece.GetComponent<StationExtension>();
    if (extension == null || extension.m_craftingStation == null) return false;
    if (string.IsNullOrEmpty(token)) return true;
    return Localization.instance.Localize(extension.m_craftingStation.m_name).ToLowerInvariant().Contains(token);
  }

  private static bool ResourceMatches(Piece piece, string token) {
    if (piece.m_resources == null) return false;

    // Null requirements or ones without an item are skipped; one matching requirement is enough.
    foreach (Piece.Requirement requirement in piece.m_resources) {
      if (requirement?.m_resItem == null) continue;

      if (Localization.instance.Localize(requirement.m_resItem.m_itemData.m_shared.m_name).ToLowerInvariant().Contains(token)) {
        return true;
      }
      if (Utils.GetPrefabName(requirement.m_resItem.gameObject).ToLowerInvariant().Contains(token)) {
        return true;
      }
    }
    return false;
  }
}
