/*
 * Builds and keeps up a draggable HUD panel that lists pinned build pieces with inventory counts
 * for each required resource. Tick, called with the Hud, hides the panel when pinning is off,
 * subscribes once to pin and config changes, creates the panel when it is missing, and shows it
 * only while there are pins and the build-menu condition holds. When the pin list differs from the
 * last one shown, RebuildRows destroys and recreates the row objects; counts are then refreshed at
 * most once per RefreshInterval of unscaled time. MarkDirty empties _shownPins so the next Tick
 * rebuilds. PinTrackerDragHandle turns pointer drags into canvas units for OnDrag, which saves the
 * new offset to config.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AAABuildMenu
{
  /// <summary>
  ///   One row per pinned build piece: the piece name on top, and a second
  ///   line per resource showing "have / need". Resource lines
  ///   tint green when covered, dull red when short.
  ///
  ///   The whole tracker is one tinted background image with a transparent
  ///   layout skeleton laid over it (title + rows); rows are appended and
  ///   destroyed when the pin list changes so the panel grows with the
  ///   pins. Drag the panel to move it anywhere within the Hud canvas.
  /// </summary>
  public static class PinnedRecipeTracker
  {
    /// <summary>
    /// Null means the panel was never built or BuildRoot failed; Tick calls BuildRoot again on
    /// every call while it stays null.
    /// </summary>
    private static GameObject          _root     = null;
    private static RectTransform       _rootRect = null;
    /// <summary>
    /// Set to the root rect itself, so the title is child 0 here and RebuildRows deletes only
    /// children from index 1 upward.
    /// </summary>
    private static RectTransform       _contentRoot = null;
    private static TMP_Text            _title    = null;
    private static TMP_FontAsset       _font     = null;

    /// <summary>
    /// Only non-null lookups are stored, so a piece that could not be resolved is looked up again
    /// on the next rebuild.
    /// </summary>
    private static readonly Dictionary<string, Piece> _pieceCache = new Dictionary<string, Piece>();
    private static readonly List<PinnedRow>           _rows       = new List<PinnedRow>();
    /// <summary>
    /// The pin list the current rows were built from; an empty list never matches, because rows are
    /// rebuilt only while pins.Count is above zero.
    /// </summary>
    private static List<string>       _shownPins = new List<string>();
    /// <summary>
    /// Compared against Time.unscaledTime, so counts keep refreshing while the time scale is zero.
    /// </summary>
    private static float              _nextRefresh = 0f;
    /// <summary>
    /// Edge inset for the current anchor; PinTrackerOffset is stored relative to this value, not as
    /// an absolute position.
    /// </summary>
    private static Vector2            _baseAnchoredPos;

    /// <summary>
    /// Used as the text color in the detailed format and turned into hex for rich-text tags in the
    /// compact format.
    /// </summary>
    private static readonly Color HaveColor   = new Color(0.55f, 1f, 0.55f);
    private static readonly Color NeedColor   = new Color(1f, 0.6f, 0.6f);
    private static readonly Color HeaderColor = new Color(1f, 0.86f, 0.4f);

    private const float RefreshInterval = 0.25f;

    /// <summary>
    /// ResNames and ResNeeds are parallel by index; Lines runs parallel to them only in the
    /// detailed format and stays empty in compact.
    /// </summary>
    private sealed class PinnedRow
    {
      public TMP_Text            Header;
      public readonly List<TMP_Text> Lines   = new List<TMP_Text>();
      public readonly List<string>   ResNames = new List<string>();
      public readonly List<int>      ResNeeds = new List<int>();
    }

    public static void Tick(Hud hud)
    {
      // Disabling only hides the panel; the objects are kept and reused once pinning is turned
      // back on.
      if (AAABuildMenuPlugin.EnablePinning.Value == AAABuildMenuPlugin.Toggle.Off)
      {
        if (_root != null && _root.activeSelf)
        {
          _root.SetActive(false);
        }
        return;
      }

      // The static flag keeps handlers from being added twice when the panel is rebuilt; anchor
      // and offset changes also move the panel at once.
      if (!_subscribed)
      {
        BuildMenuDataManager.PinnedChanged += MarkDirty;
        AAABuildMenuPlugin.PinTrackerAnchor.SettingChanged += (_, _) => { MarkDirty(); ApplyPosition(); };
        AAABuildMenuPlugin.PinTrackerOffset.SettingChanged += (_, _) => { MarkDirty(); ApplyPosition(); };
        AAABuildMenuPlugin.PinTrackerFormat.SettingChanged += (_, _) => MarkDirty();
        AAABuildMenuPlugin.PinTrackerScale.SettingChanged  += (_, _) => MarkDirty();
        _subscribed = true;
      }

      Player player = Player.m_localPlayer;
      if (player == null || hud == null)
      {
        return;
      }

      List<string> pins = BuildMenuDataManager.GetPinnedPieceNames();
      // BuildRoot leaves _root null on failure, which is why the null check runs again right
      // after.
      if (_root == null)
      {
        BuildRoot(hud);
      }
      if (_root == null)
      {
        return;
      }

      // True when the only-in-build-menu option is off, or when piece selection is on screen.
      bool inBuildMode = AAABuildMenuPlugin.PinTrackerOnlyInBuildMenu.Value == AAABuildMenuPlugin.Toggle.Off || Hud.IsPieceSelectionVisible();
      bool shouldShow = pins.Count > 0 && inBuildMode;
      if (_root.activeSelf != shouldShow)
      {
        _root.SetActive(shouldShow);
      }
      if (!shouldShow)
      {
        return;
      }

      // Rows are rebuilt only when pin names or their order change, not on every Tick.
      if (!SamePins(pins, _shownPins))
      {
        RebuildRows(pins);
        _shownPins = pins;
      }

      if (Time.unscaledTime < _nextRefresh)
      {
        return;
      }
      // Schedules the next count refresh; a rebuild above does not reset this timer.
      _nextRefresh = Time.unscaledTime + RefreshInterval;
      RefreshCounts(player);
    }

    /// <summary>Force a row rebuild on the next Tick.</summary>
    private static void MarkDirty()
    {
      _shownPins = new List<string>();
    }

    /// <summary>
    /// Order-sensitive: ["a","b"] against ["b","a"] returns false and causes a rebuild.
    /// </summary>
    private static bool SamePins(List<string> a, List<string> b)
    {
      if (a.Count != b.Count)
      {
        return false;
      }
      for (int i = 0; i < a.Count; i++)
      {
        if (a[i] != b[i])
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Keeps sizes sane for any config value; a setting of 3 clamps to 2, so the panel width
    /// becomes 480.
    /// </summary>
    private static float Scale => Mathf.Clamp(AAABuildMenuPlugin.PinTrackerScale.Value, 0.6f, 2f);

    private static void BuildRoot(Hud hud)
    {
      try
      {
        _font = EnhancedBuildMenu.GetUiFont(hud);

        Transform parent = hud.m_rootObject != null ? hud.m_rootObject.transform : hud.transform;
        _root = new GameObject("AAABuildMenu_PinTracker");
        // Created inactive so it stays hidden until Tick decides whether pins should show.
        _root.SetActive(false);
        _root.transform.SetParent(parent, false);
        _rootRect = _root.AddComponent<RectTransform>();
        // Height starts at 0 because the ContentSizeFitter below sets it from the rows.
        _rootRect.sizeDelta = new Vector2(240f * Scale, 0f);

        Image bgImage = _root.AddComponent<Image>();
        Sprite sprite = EnhancedBuildMenu.GetButtonSprite();
        if (sprite != null)
        {
          bgImage.sprite = sprite;
          bgImage.type = Image.Type.Sliced;
        }
        bgImage.color = new Color(0f, 0f, 0f, 0.7f);
        // The background must receive raycasts, or the drag handle on this object gets no drag
        // events.
        bgImage.raycastTarget = true;

        VerticalLayoutGroup rootLayout = _root.AddComponent<VerticalLayoutGroup>();
        rootLayout.padding = new RectOffset(10, 10, 8, 10);
        rootLayout.spacing = 3f;
        rootLayout.childControlWidth = true;
        rootLayout.childControlHeight = true;
        rootLayout.childForceExpandWidth = true;
        rootLayout.childForceExpandHeight = false;

        ContentSizeFitter rootFit = _root.AddComponent<ContentSizeFitter>();
        rootFit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        // Width is left unconstrained so the scaled sizeDelta width stays fixed while height
        // follows the content.
        rootFit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

        // Made first so it is child 0, the one child RebuildRows keeps.
        _title = EnhancedBuildMenu.CreateText(_root.transform, "Title", _font, 17f * Scale, HeaderColor,
          TextAlignmentOptions.Left | TextAlignmentOptions.Bottom, false);
        _title.text = Localization.instance.Localize("$aaabuildmenu_tracker_title");
        _title.fontStyle = FontStyles.Bold;
        EnhancedBuildMenu.AddTooltip(_title.gameObject, Localization.instance.Localize("$aaabuildmenu_tracker_title_tip"), hud);

        // Click the title to clear all pins at once.
        Button clearBtn = _title.gameObject.AddComponent<Button>();
        clearBtn.transition = Selectable.Transition.None;
        clearBtn.onClick.AddListener(BuildMenuDataManager.ClearPinned);
        EnhancedBuildMenu.AttachClickSfx(_title.gameObject);

        _root.AddComponent<PinTrackerDragHandle>();

        _contentRoot = _rootRect;
        // A new panel (after the Hud was destroyed and made again) has no rows yet, so the next
        // pin check rebuilds them.
        MarkDirty();
        ApplyPosition();
      }
      catch (System.Exception ex)
      {
        // The failure is logged and _root cleared, so Tick returns early now and calls BuildRoot
        // again later.
        AAABuildMenuPlugin.AAABuildMenuLogger.LogError("Failed to build pin tracker: " + ex.Message);
        _root = null;
      }
    }

    /// <summary>
    /// Sets anchors and pivot to the same point, so anchoredPosition is the inset from that edge or
    /// corner. For TopRight with offset (0,-50) the position is (-16,-16)+(0,-50) = (-16,-66). The
    /// default branch covers MiddleLeft and any other value.
    /// </summary>
    private static void ApplyPosition()
    {
      if (_rootRect == null)
      {
        return;
      }

      AAABuildMenuPlugin.ScreenAnchor anchor = AAABuildMenuPlugin.PinTrackerAnchor.Value;

      Vector2 pivot;
      switch (anchor)
      {
        case AAABuildMenuPlugin.ScreenAnchor.TopLeft:
          pivot = new Vector2(0f, 1f);
          _baseAnchoredPos = new Vector2(16f, -16f);
          break;
        case AAABuildMenuPlugin.ScreenAnchor.BottomLeft:
          pivot = new Vector2(0f, 0f);
          _baseAnchoredPos = new Vector2(16f, 16f);
          break;
        case AAABuildMenuPlugin.ScreenAnchor.TopRight:
          pivot = new Vector2(1f, 1f);
          _baseAnchoredPos = new Vector2(-16f, -16f);
          break;
        case AAABuildMenuPlugin.ScreenAnchor.MiddleRight:
          pivot = new Vector2(1f, 0.5f);
          _baseAnchoredPos = new Vector2(-16f, 0f);
          break;
        case AAABuildMenuPlugin.ScreenAnchor.BottomRight:
          pivot = new Vector2(1f, 0f);
          _baseAnchoredPos = new Vector2(-16f, 16f);
          break;
        case AAABuildMenuPlugin.ScreenAnchor.TopCenter:
          pivot = new Vector2(0.5f, 1f);
          _baseAnchoredPos = new Vector2(0f, -16f);
          break;
        case AAABuildMenuPlugin.ScreenAnchor.BottomCenter:
          pivot = new Vector2(0.5f, 0f);
          _baseAnchoredPos = new Vector2(0f, 16f);
          break;
        default:
          pivot = new Vector2(0f, 0.5f);
          _baseAnchoredPos = new Vector2(16f, 0f);
          break;
      }

      _rootRect.anchorMin = pivot;
      _rootRect.anchorMax = pivot;
      _rootRect.pivot = pivot;
      _rootRect.anchoredPosition = _baseAnchoredPos + AAABuildMenuPlugin.PinTrackerOffset.Value;
    }

    /// <summary>
    /// Example: TopLeft base (16,-16), the panel dragged to (116,-66), so the saved offset becomes
    /// (100,-50). Assigning the offset fires the offset SettingChanged handler from Tick, which
    /// marks rows dirty and reapplies the same position.
    /// </summary>
    public static void OnDrag(Vector2 scaledDelta)
    {
      if (_rootRect == null)
      {
        return;
      }
      _rootRect.anchoredPosition += scaledDelta;
      AAABuildMenuPlugin.PinTrackerOffset.Value = _rootRect.anchoredPosition - _baseAnchoredPos;
    }

    private static void RebuildRows(List<string> pins)
    {
      if (_contentRoot == null)
      {
        return;
      }
      // Counts down to 1 so the title survives. Destroy takes effect at end of frame, so new rows
      // are added beside children that are still alive.
      for (int i = _contentRoot.childCount - 1; i >= 1; i--)
      {
        Object.Destroy(_contentRoot.GetChild(i).gameObject);
      }
      _rows.Clear();

      // Compact mode creates no resource line objects; RefreshCounts writes the counts onto the
      // header text instead.
      bool compact = AAABuildMenuPlugin.PinTrackerFormat.Value == AAABuildMenuPlugin.TrackerFormat.Compact;
      foreach (string pieceName in pins)
      {
        // Pieces that cannot be resolved are skipped, so _rows can hold fewer entries than pins.
        Piece piece = ResolvePiece(pieceName);
        if (piece == null)
        {
          continue;
        }

        PinnedRow row = new PinnedRow();
        string headerName = Localization.instance.Localize(piece.m_name);
        row.Header = EnhancedBuildMenu.CreateText(_contentRoot, "Pin_" + pieceName, _font, 14f * Scale, Color.white,
          TextAlignmentOptions.Left | TextAlignmentOptions.Bottom, false);
        row.Header.fontStyle = FontStyles.Bold;
        row.Header.text = headerName;
        row.Header.richText = true;

        if (piece.m_resources != null)
        {
          foreach (Piece.Requirement req in piece.m_resources)
          {
            // Null entries and zero or negative amounts are dropped, keeping all three row lists
            // aligned.
            if (req != null && req.m_resItem != null && req.m_amount > 0)
            {
              row.ResNames.Add(req.m_resItem.m_itemData.m_shared.m_name);
              row.ResNeeds.Add(req.m_amount);

              if (!compact)
              {
                row.Lines.Add(CreateResourceLine(req));
              }
            }
          }
        }

        _rows.Add(row);
      }
    }

    /// <summary>
    /// Adds a row under the content root with an optional item icon and a label that takes the
    /// leftover width; the label starts empty until RefreshCounts fills it.
    /// </summary>
    private static TMP_Text CreateResourceLine(Piece.Requirement req)
    {
      GameObject lineObj = new GameObject("res");
      lineObj.transform.SetParent(_contentRoot, false);
      LayoutElement lineLayout = lineObj.AddComponent<LayoutElement>();
      lineLayout.minHeight = 18f * Scale;
      HorizontalLayoutGroup lineGroup = lineObj.AddComponent<HorizontalLayoutGroup>();
      lineGroup.spacing = 5f;
      lineGroup.childAlignment = TextAnchor.MiddleLeft;
      lineGroup.childControlWidth = true;
      lineGroup.childControlHeight = true;
      lineGroup.childForceExpandWidth = false;
      lineGroup.childForceExpandHeight = false;
      lineGroup.padding = new RectOffset(14, 0, 0, 0);

      ItemDrop.ItemData.SharedData shared = req.m_resItem.m_itemData.m_shared;
      // Items without icons get only the text label, with no empty icon slot.
      Sprite icon = (shared.m_icons != null && shared.m_icons.Length > 0) ? shared.m_icons[0] : null;
      if (icon != null)
      {
        GameObject iconObj = new GameObject("icon");
        iconObj.transform.SetParent(lineObj.transform, false);
        LayoutElement iconLayout = iconObj.AddComponent<LayoutElement>();
        iconLayout.preferredWidth = 18f * Scale;
        iconLayout.preferredHeight = 18f * Scale;
        Image img = iconObj.AddComponent<Image>();
        img.sprite = icon;
        img.preserveAspect = true;
      }

      TMP_Text label = EnhancedBuildMenu.CreateText(lineObj.transform, "count", _font, 13f * Scale, Color.white,
        TextAlignmentOptions.Left | TextAlignmentOptions.Bottom, false);
      label.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
      return label;
    }

    /// <summary>
    /// Detailed mode updates each line's text and color. Compact mode rebuilds the header each
    /// refresh as the name followed by colored "item have/need" runs.
    /// </summary>
    private static void RefreshCounts(Player player)
    {
      Inventory inv = player.GetInventory();
      if (inv == null)
      {
        return;
      }

      bool compact = AAABuildMenuPlugin.PinTrackerFormat.Value == AAABuildMenuPlugin.TrackerFormat.Compact;
      System.Text.StringBuilder sb = compact ? new System.Text.StringBuilder() : null;

      foreach (PinnedRow row in _rows)
      {
        if (compact)
        {
          // Strip the previous counts suffix off the header.
          sb.Clear();
          string header = row.Header.text;
          // Finds where the last refresh's suffix starts: "Workbench   <size=85%>..." is cut back
          // to "Workbench" before new counts are added.
          int sep = header.IndexOf("   <", System.StringComparison.Ordinal);
          if (sep >= 0)
          {
            header = header.Substring(0, sep);
          }
          sb.Append(header);
          for (int i = 0; i < row.ResNames.Count; i++)
          {
            int count = CountItem(inv, row.ResNames[i]);
            string hex = ColorToHex(count >= row.ResNeeds[i] ? HaveColor : NeedColor);
            sb.Append(string.Format("   <size=85%><color=#{0}>{1} {2}/{3}</color></size>",
              hex,
              Localization.instance.Localize(row.ResNames[i]),
              count,
              row.ResNeeds[i]));
          }
          row.Header.text = sb.ToString();
          continue;
        }

        // Uses the shorter of the two lists so a count mismatch cannot index past either list.
        int lines = Mathf.Min(row.Lines.Count, row.ResNames.Count);
        for (int i = 0; i < lines; i++)
        {
          int count = CountItem(inv, row.ResNames[i]);
          TMP_Text line = row.Lines[i];
          line.text = string.Format("{0}/{1}", count, row.ResNeeds[i]);
          line.color = count >= row.ResNeeds[i] ? HaveColor : NeedColor;
        }
      }
    }

    private static string ColorToHex(Color c)
    {
      return ColorUtility.ToHtmlStringRGB(c);
    }

    /// <summary>
    /// Adds up stacks over every inventory slot whose shared name matches, e.g. stacks of 30 and 20
    /// give 50.
    /// </summary>
    private static int CountItem(Inventory inv, string sharedName)
    {
      int count = 0;
      foreach (ItemDrop.ItemData item in inv.GetAllItems())
      {
        if (item != null && item.m_shared != null && item.m_shared.m_name == sharedName)
        {
          count += item.m_stack;
        }
      }
      return count;
    }

    /// <summary>
    /// Resolves a prefab name to its Piece through ZNetScene; it returns null before the scene
    /// exists, and because nulls are not cached the lookup is tried again later.
    /// </summary>
    private static Piece ResolvePiece(string pieceName)
    {
      if (string.IsNullOrEmpty(pieceName))
      {
        return null;
      }
      if (_pieceCache.TryGetValue(pieceName, out Piece cached) && cached != null)
      {
        return cached;
      }

      Piece resolved = null;
      if (ZNetScene.instance != null)
      {
        GameObject prefab = ZNetScene.instance.GetPrefab(pieceName);
        if (prefab != null)
        {
          resolved = prefab.GetComponent<Piece>();
        }
      }
      if (resolved != null)
      {
        _pieceCache[pieceName] = resolved;
      }
      return resolved;
    }

    /// <summary>
    /// Set once by Tick after the handlers are attached.
    /// </summary>
    private static bool _subscribed = false;
  }

  /// <summary>
  ///   Drag the pin tracker around. Pointer deltas are screen
  ///   pixels; dividing by the canvas scale factor keeps the drag 1:1 even
  ///   when the canvas is scaled away from pixel-accurate sizing.
  /// </summary>
  public class PinTrackerDragHandle : MonoBehaviour, IDragHandler
  {
    /// <summary>
    /// Read once in Awake; later changes to the canvas scale factor are not picked up.
    /// </summary>
    private float _scale = 1f;

    private void Awake()
    {
      // A zero or missing scale leaves 1, which avoids dividing by zero in OnDrag.
      Canvas canvas = GetComponentInParent<Canvas>();
      if (canvas != null && canvas.scaleFactor > 0f)
      {
        _scale = canvas.scaleFactor;
      }
    }

    public void OnDrag(PointerEventData eventData)
    {
      // With a scale factor of 2, a pointer delta of (20,10) moves the panel by (10,5) in canvas
      // units.
      PinnedRecipeTracker.OnDrag(eventData.delta / _scale);
    }
  }
}
