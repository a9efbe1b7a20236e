/*
 * Drives the mod without the game. Start marks plugin GUIDs as installed, creates the plugin, and
 * registers words, item and piece prefabs and a piece table. It then builds the GUI canvas with
 * the Hud and key hints, gives a local player a starting inventory and place mode, and runs one
 * frame. Run turns one text command into simulated keys, pointer events or direct calls, and most
 * commands end with one frame. Active, Find and Texts walk only active objects under the GUI root
 * to pick targets for click, drag, scroll and show, and quit sets Quit for the caller's read loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using AAABuildMenu;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AAABuildMenu.Example;

/// <summary>
/// Plays the mod loader's and the game's part: loads the plugin, registers a small world, creates the
/// HUD, the key hints and the local player, then runs typed commands, one engine frame after each.
/// </summary>
public sealed class Host {
  public AAABuildMenuPlugin Plugin { get; private set; }
  public GameObject Gui { get; private set; }
  public Hud Hud { get; private set; }
  public Player Player { get; private set; }
  public bool Quit { get; private set; }

  /// <summary>
  /// The icon handler that last got a pointer-enter from hover, so the next hover can send it the
  /// matching exit first; null when nothing is hovered.
  /// </summary>
  private UIInputHandler _hovered;

  // prefab, word, category, station, upgrade, resources (item prefab, amount)
  private static readonly (string, string, Piece.PieceCategory, string, bool, (string, int)[])[] Pieces = {
    ("workbench", "Workbench", Piece.PieceCategory.Crafting, null, false, [("Wood", 10)]),
    ("forge", "Forge", Piece.PieceCategory.Crafting, "workbench", false, [("Stone", 4), ("Wood", 4)]),
    ("stonecutter", "Stonecutter", Piece.PieceCategory.Crafting, "workbench", false, [("Wood", 10), ("Flint", 4)]),
    ("chopping_block", "Chopping block", Piece.PieceCategory.Crafting, "workbench", false, [("Wood", 10), ("Flint", 5)]),
    ("campfire", "Campfire", Piece.PieceCategory.Misc, null, false, [("Stone", 5), ("Wood", 2)]),
    ("stake_wall", "Stake wall", Piece.PieceCategory.Misc, "workbench", false, [("Wood", 6)]),
    ("sconce", "Sconce", Piece.PieceCategory.Misc, "workbench", false, [("Wood", 2), ("Resin", 2)]),
    ("wood_wall", "Wood wall", Piece.PieceCategory.Building, "workbench", false, [("Wood", 2)]),
    ("wood_floor", "Wood floor", Piece.PieceCategory.Building, "workbench", false, [("Wood", 2)]),
    ("stone_wall", "Stone wall", Piece.PieceCategory.Building, "stonecutter", false, [("Stone", 6)]),
    ("wood_door", "Wood door", Piece.PieceCategory.Building, "workbench", false, [("Wood", 4)]),
    ("bed", "Bed", Piece.PieceCategory.Furniture, "workbench", false, [("Wood", 8), ("DeerHide", 2)]),
    ("chest", "Chest", Piece.PieceCategory.Furniture, "workbench", false, [("Wood", 10)]),
    ("reinforced_chest", "Reinforced chest", Piece.PieceCategory.Furniture, "forge", true, [("Wood", 10), ("Bronze", 2)]),
  };

  private static readonly (string, string)[] Items = {
    ("Wood", "Wood"), ("Stone", "Stone"), ("Resin", "Resin"), ("Flint", "Flint"), ("DeerHide", "Deer hide"), ("Bronze", "Bronze"),
  };

  /// <summary>Loads the plugin as the loader does, then builds the world as the game does.</summary>
  public static Host Start(IEnumerable<string> otherPlugins) {
    var host = new Host();
    // The plugin's own GUID goes in first, then each name passed in; a repeated GUID just
    // overwrites its entry.
    foreach (string guid in otherPlugins.Prepend(AAABuildMenuPlugin.ModGUID))
      Chainloader.PluginInfos[guid] = new PluginInfo();
    host.Plugin = new GameObject("BepInEx_Manager").AddComponent<AAABuildMenuPlugin>();

    Localization words = Localization.instance;
    words.AddWord("hud_place", "Place");
    words.AddWord("hud_copy", "Copy");
    foreach (Piece.PieceCategory c in Enum.GetValues<Piece.PieceCategory>())
      words.AddWord("piece_category_" + c.ToString().ToLowerInvariant(), c.ToString());

    new GameObject("EventSystem").AddComponent<EventSystem>();
    ZNetScene.instance = new ZNetScene();
    foreach (var (prefab, word) in Items) {
      var item = Prefab(prefab).AddComponent<ItemDrop>();
      item.m_itemData.m_shared.m_name = Token("item", prefab, word);
      item.m_itemData.m_shared.m_icons = [GameUI.Blank(prefab + "_icon")];
    }
    var table = new PieceTable { m_categories = Enum.GetValues<Piece.PieceCategory>().Where(c => c != Piece.PieceCategory.Max).ToList() };
    foreach (var (prefab, word, category, station, upgrade, resources) in Pieces) {
      GameObject go = Prefab(prefab);
      var piece = go.AddComponent<Piece>();
      piece.m_name = Token("piece", prefab, word);
      piece.m_icon = GameUI.Blank(prefab + "_icon");
      piece.m_category = category;
      piece.m_isUpgrade = upgrade;
      piece.m_craftingStation = station == null ? null : ZNetScene.instance.GetPrefab(station).GetComponent<CraftingStation>();
      piece.m_resources = resources.Select(r => new Piece.Requirement {
        m_resItem = ZNetScene.instance.GetPrefab(r.Item1).GetComponent<ItemDrop>(), m_amount = r.Item2
      }).ToArray();
      if (prefab is "workbench" or "forge" or "stonecutter")
        go.AddComponent<CraftingStation>().m_name = piece.m_name;
      // The chopping block is registered as an extension of the workbench station, found by prefab
      // name.
      if (prefab == "chopping_block")
        go.AddComponent<StationExtension>().m_craftingStation = ZNetScene.instance.GetPrefab("workbench").GetComponent<CraftingStation>();
      table.m_pieces.Add(go);
    }

    host.Gui = new GameObject("GUI");
    host.Gui.AddComponent<Canvas>();
    host.Hud = GameUI.Stretch(host.Gui.transform, "Hud").gameObject.AddComponent<Hud>();
    GameUI.Stretch(host.Gui.transform, "KeyHints").gameObject.AddComponent<KeyHints>();

    host.Player = new GameObject("Player").AddComponent<Player>();
    Player.m_localPlayer = host.Player;
    host.Player.m_name = "Astrid";
    // Starting stock of 20 Wood, 5 Stone and 2 Resin covers the workbench (10 Wood) and forge (4
    // Stone, 4 Wood), but not the stonecutter, which needs Flint, or the reinforced chest, which
    // needs Bronze.
    host.Give("Wood", 20);
    host.Give("Stone", 5);
    host.Give("Resin", 2);
    host.Player.SetPlaceMode(table);
    Engine.Step();
    return host;
  }

  private static GameObject Prefab(string name) {
    var go = new GameObject(name);
    ZNetScene.instance.m_prefabs.Add(go);
    return go;
  }

  /// <summary>
  /// Registers the English word under a lower-cased key and returns that key with a $ prefix; for
  /// example piece, stake_wall, Stake wall gives $piece_stake_wall.
  /// </summary>
  private static string Token(string kind, string prefab, string word) {
    string key = $"{kind}_{prefab.ToLowerInvariant()}";
    Localization.instance.AddWord(key, word);
    return "$" + key;
  }

  private void Give(string item, int count) =>
    Player.GetInventory().AddItem(ZNetScene.instance.GetPrefab(item).GetComponent<ItemDrop>(), count);

  /// <summary>Runs one command, then one engine frame (wait runs as many as its time takes).</summary>
  public string Run(string line) {
    // Empty entries are dropped, so repeated spaces do not shift argument positions; a blank line
    // does nothing and runs no frame.
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) return "";
    // rest(n) rejoins the words from n on with one space each; number(i) parses with the invariant
    // culture, so 0.5 reads the same under any system locale.
    string rest(int from) => string.Join(' ', words.Skip(from));
    float number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
    var output = new StringBuilder();
    PieceTable table = Player.m_buildPieces;

    switch (words[0]) {
      case "wait":
        // Steps one frame per 1/60 second of the given time, so wait 1 runs about 60 frames and
        // wait 0 runs none; it returns before the shared frame step at the end.
        for (float left = number(1); left > 0f; left -= 1f / 60f) Engine.Step();
        return "";
      // The guarded cases come first, so open toggles only a hidden menu and close only a shown
      // one; otherwise the unguarded case below matches, changes nothing and just runs the frame.
      case "open" when !Hud.IsPieceSelectionVisible():
      case "close" when Hud.IsPieceSelectionVisible():
        Hud.TogglePieceSelection();
        break;
      case "open" or "close":
        break;
      case "key":
        // Each named key is down for exactly one frame and then released, with no further frame;
        // names are KeyCode members, as in key LeftControl F.
        var keys = words.Skip(1).Select(Enum.Parse<KeyCode>).ToList();
        keys.ForEach(k => Input.SetKey(k, true));
        Engine.Step();
        keys.ForEach(k => Input.SetKey(k, false));
        return "";
      case "hold" or "release":
        Input.SetKey(Enum.Parse<KeyCode>(words[1]), words[0] == "hold");
        break;
      case "type":
        // Takes the raw text after the command word and one separator, so spaces inside the typed
        // text are kept as given.
        Input.inputString = line.Substring(line.IndexOf("type", StringComparison.Ordinal) + 5);
        break;
      case "click":
        // With a third word, the object must also show a text equal to all the remaining words, on
        // itself or a descendant; click Button Favorites matches only a Button whose texts include
        // Favorites.
        GameObject target = Active(Gui).FirstOrDefault(go => go.name == words[1] &&
            (words.Length < 3 || Texts(go).Contains(rest(2))));
        if (target == null) output.AppendLine($"no active object {rest(1)}");
        else Press(target);
        break;
      case "piece":
        Press(Hud.m_pieceIcons[int.Parse(words[1])].m_go);
        break;
      case "hover":
        int index = int.Parse(words[1]);
        _hovered?.OnPointerExit(Pointer());
        // An index outside the icon list clears the hover, so hover -1 only sends the exit to the
        // previous icon.
        _hovered = index >= 0 && index < Hud.m_pieceIcons.Count ? Hud.m_pieceIcons[index].m_go.GetComponent<UIInputHandler>() : null;
        _hovered?.OnPointerEnter(Pointer());
        break;
      case "category":
        Press(Hud.m_pieceCategoryTabs[int.Parse(words[1])]);
        break;
      case "nav":
        Action move = words[1] switch {
          "right" => table.RightPiece, "left" => table.LeftPiece, "up" => table.UpPiece, _ => table.DownPiece
        };
        move();
        break;
      case "place":
        Piece piece = ZNetScene.instance.GetPrefab(words[1]).GetComponent<Piece>();
        // As the game does, a piece is placed only when its resources are at hand.
        if (!Player.HaveRequirements(piece, Player.RequirementMode.CanBuild)) output.AppendLine($"not enough materials for {words[1]}");
        else if (Player.PlacePiece(piece, Vector3.zero, Quaternion.identity, false)) output.AppendLine($"placed {words[1]}");
        break;
      case "give":
        Give(words[1], int.Parse(words[2]));
        break;
      case "drag":
        GameObject handle = Find(words[1]);
        if (handle == null) { output.AppendLine($"no active object {words[1]}"); break; }
        // One pointer event with the given delta goes through begin, a single drag and end, so a
        // whole drag happens within one command.
        var drag = Pointer(delta: new Vector2(number(2), number(3)));
        foreach (var h in handle.GetComponents<IBeginDragHandler>()) h.OnBeginDrag(drag);
        foreach (var h in handle.GetComponents<IDragHandler>()) h.OnDrag(drag);
        foreach (var h in handle.GetComponents<IEndDragHandler>()) h.OnEndDrag(drag);
        break;
      case "mouse":
        Input.mousePosition = new Vector3(number(1), number(2));
        break;
      case "scroll":
        Input.mouseScrollDelta = new Vector2(0f, number(1));
        // The wheel goes to the topmost scroll view under the mouse, then the game reads it.
        Active(Gui).Select(go => go.GetComponent<ScrollRect>())
            .LastOrDefault(s => s != null && RectTransformUtility.RectangleContainsScreenPoint(s.viewport ?? (RectTransform)s.transform, Input.mousePosition, null))
            ?.OnScroll(Pointer(scroll: Input.mouseScrollDelta));
        output.AppendLine($"the game reads the wheel as {ZInput.GetMouseScrollWheel().ToString(CultureInfo.InvariantCulture)}");
        break;
      case "set":
        // Finds a bound setting by section and key and sets it from text, as in set General
        // IconScale 1.5; the text is everything after the key.
        Plugin.Config[words[1], words[2]].SetSerializedValue(rest(3));
        break;
      case "language":
        Localization.instance.SetLanguage(words[1]);
        break;
      case "show":
        GameObject root = words.Length > 1 ? Find(words[1]) : Gui;
        if (root != null) Show(root, 0, output);
        // show returns before the frame step, so it never advances the game.
        output.AppendLine(Status());
        return output.ToString();
      case "quit":
        Game.instance.Shutdown();
        Quit = true;
        return "";
      default:
        return $"unknown command {words[0]}\n";
    }
    // Each remaining command ends with one frame, so its effects are processed before the next
    // command.
    Engine.Step();
    return output.ToString();
  }

  // A press on an object: it takes the selection if it can be selected (else the selection is
  // cleared), then gets the pointer's down and click.
  private static void Press(GameObject go) {
    EventSystem.current.SetSelectedGameObject(go.GetComponent<Selectable>() != null ? go : null);
    foreach (var h in go.GetComponents<IPointerDownHandler>()) h.OnPointerDown(Pointer());
    foreach (var h in go.GetComponents<IPointerClickHandler>()) h.OnPointerClick(Pointer());
  }

  private static PointerEventData Pointer(Vector2 delta = default, Vector2 scroll = default) =>
    new(EventSystem.current) { button = PointerEventData.InputButton.Left, delta = delta, scrollDelta = scroll };

  /// <summary>The first active object of that name on the screen.</summary>
  public GameObject Find(string name) => Active(Gui).FirstOrDefault(go => go.name == name);

  /// <summary>The active objects under root, root first, in drawing order.</summary>
  public static IEnumerable<GameObject> Active(GameObject root) {
    // An inactive object hides its whole subtree. Children follow their parent depth-first in
    // sibling order, which is the order UGUI draws them, so later objects lie on top.
    if (!root.activeInHierarchy) yield break;
    yield return root;
    for (int i = 0; i < root.transform.childCount; i++)
      foreach (var go in Active(root.transform.GetChild(i).gameObject)) yield return go;
  }

  /// <summary>The texts shown in the object and under it, in order.</summary>
  public static List<string> Texts(GameObject go) =>
    Active(go).Select(g => g.GetComponent<TMP_Text>()).Where(t => t != null).Select(t => t.text).ToList();

  // One line an active object: name, text, tooltip, image colour where not white, and for the build
  // window and the pin tracker their size and bottom-left corner on the screen.
  private void Show(GameObject go, int depth, StringBuilder output) {
    var line = new StringBuilder(new string(' ', depth * 2)).Append(go.name);
    if (go.GetComponent<TMP_Text>() is TMP_Text text && text.text != "") line.Append($" \"{text.text}\"");
    if (go.GetComponent<UITooltip>() is UITooltip tip && tip.m_text != "") line.Append($" tip=\"{Localization.instance.Localize(tip.m_text)}\"");
    if (go.GetComponent<Image>() is Image image && image.color != Color.white) line.Append($" color={Hex(image.color)}");
    // GetWorldCorners lists the corners starting at bottom-left, so corners[0] is the bottom-left
    // point printed after the rect's size.
    if (go == Hud.m_pieceSelectionWindow || go.name == "AAABuildMenu_PinTracker") {
      var rect = (RectTransform)go.transform;
      var corners = new Vector3[4];
      rect.GetWorldCorners(corners);
      line.Append($" size={rect.rect.size} at={(Vector2)corners[0]}");
    }
    output.AppendLine(line.ToString());
    for (int i = 0; i < go.transform.childCount; i++)
      if (go.transform.GetChild(i).gameObject.activeSelf) Show(go.transform.GetChild(i).gameObject, depth + 1, output);
  }

  /// <summary>
  /// Six hex digits of RGB, then alpha rounded to two hex digits; pure red at half alpha gives
  /// FF000080.
  /// </summary>
  private static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c) + Mathf.RoundToInt(c.a * 255f).ToString("X2");

  private string Status() {
    // One summary line: whether the Hud shows the piece selection, what Menu reports, the selected
    // piece's localized name or none, and each inventory stack as name and count.
    Piece selected = Player.GetSelectedPiece();
    string items = string.Join(", ", Player.GetInventory().GetAllItems()
        .Select(i => $"{Localization.instance.Localize(i.m_shared.m_name)} {i.m_stack}"));
    return $"menu {(Hud.IsPieceSelectionVisible() ? "open" : "closed")}, Menu.IsVisible {Menu.IsVisible()}, Menu.IsActive {Menu.IsActive()}, " +
        $"selected {(selected != null ? Localization.instance.Localize(selected.m_name) : "none")}, inventory: {items}";
  }
}
