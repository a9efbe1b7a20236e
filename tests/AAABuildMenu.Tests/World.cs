using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AAABuildMenu.Example;
using BepInEx;
using UnityEngine;
using Xunit;

// The mod keeps its state in statics and builds its UI once per process: one world, one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AAABuildMenu.Tests;

/// <summary>The one started world: the plugin and the game as the host example starts them.</summary>
public sealed class World {
  public Host Host { get; }

  public World() {
    Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "aaabuildmenu-tests-" + Guid.NewGuid().ToString("N"));
    Host = Host.Start([]);
  }

  public string Run(params string[] commands) => string.Concat(commands.Select(Host.Run));

  /// <summary>Menu open on the first tab; no filter, search, sort, favorite or pin; the game's window;
  /// the starting inventory.</summary>
  public void Fresh() {
    foreach (KeyCode key in new[] { KeyCode.LeftAlt, KeyCode.LeftControl, KeyCode.F }) Input.SetKey(key, false);
    Run("close", "open", "hover -1", "mouse 0 0", "category 0");
    if (Find("MaterialsDropdown") != null) Run("click MaterialsButton");
    Run("click ResetButton");
    BuildMenuDataManager.ClearAllFavorites();
    BuildMenuDataManager.ClearPinned();
    EnhancedBuildMenu.ResetWindowTransform();
    Host.Player.GetInventory().m_inventory.Clear();
    Run("give Wood 20", "give Stone 5", "give Resin 2", "wait 0.3");
  }

  /// <summary>The pieces the grid shows, by name, in order.</summary>
  public List<string> Shown() => Host.Hud.m_pieceIcons.Where(i => i.m_go.activeSelf)
      .Select(i => Localization.instance.Localize(i.m_tooltip.m_text)).ToList();

  public GameObject Find(string name) => Host.Find(name);

  public static Vector2 Center(RectTransform rect) {
    Vector3[] corners = Corners(rect.gameObject);
    return new Vector2((corners[0].x + corners[2].x) / 2, (corners[0].y + corners[2].y) / 2);
  }

  public static Vector3[] Corners(GameObject go) {
    var corners = new Vector3[4];
    ((RectTransform)go.transform).GetWorldCorners(corners);
    return corners;
  }

  /// <summary>Runs the host example as its own process in <paramref name="dir"/>: a start from scratch.</summary>
  public static string RunExample(string dir, string commands, params string[] args) {
    var start = new ProcessStartInfo("dotnet") {
      WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false
    };
    start.ArgumentList.Add(typeof(Host).Assembly.Location);
    foreach (string arg in args) start.ArgumentList.Add(arg);
    using Process process = Process.Start(start)!;
    process.StandardInput.Write(commands);
    process.StandardInput.Close();
    string output = process.StandardOutput.ReadToEnd();
    process.WaitForExit();
    return output;
  }

  public static string NewDir() {
    string dir = Path.Combine(Path.GetTempPath(), "aaabuildmenu-run-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
    return dir;
  }

  public static string ConfigFile(string dir) => Path.Combine(dir, "BepInEx", "config", AAABuildMenuPlugin.ModGUID + ".cfg");
}

[CollectionDefinition("World")]
public class WorldCollection : ICollectionFixture<World> { }
