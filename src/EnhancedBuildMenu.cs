using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AAABuildMenu
{
    /// <summary>
    /// Enhanced build menu with search and filtering capabilities
    /// </summary>
    public static class EnhancedBuildMenu
    {
        // --- scroll container sizing -----------------------------------
        /// <summary>Horizontal room reserved for the scrollbar. The viewport and search window
        /// widen together by this amount, so the icon grid itself never changes width.</summary>
        private const float ScrollbarGutter = 10f;
        private static bool _isInitialized = false;

        /// <summary>
        /// True when the enhanced menu should respond to build-menu input. False when the
        /// feature is left off, so every entry point here doubles as the master feature switch
        /// instead of each callsite having to check the toggle.
        /// </summary>
        public static bool Active =>
            _isInitialized && AAABuildMenuPlugin.EnableEnhancedMenu.Value.IsOn();

        /// <summary>
        /// True when the pointer is over the enhanced menu viewport or the open materials
        /// dropdown, i.e. when a scroll-wheel action should operate on the menu rather than
        /// reaching through to the placement ghost.
        /// </summary>
        internal static bool ShouldConsumeScroll()
        {
            // Scroll is never taken while the feature is off or the piece menu is hidden, even if
            // the pointer sits over where the menu was.
            if (!Active || !Hud.IsPieceSelectionVisible()) return false;

            Vector2 mouse = Input.mousePosition;
            if (_scrollRect != null && _scrollRect.viewport != null &&
                RectTransformUtility.RectangleContainsScreenPoint(_scrollRect.viewport, mouse, null))
                return true;
            // The dropdown counts only while it is open. A hidden dropdown keeps its rect, and
            // without this check it would still swallow the wheel.
            if (_materialsDropdown != null && _materialsDropdown.activeSelf &&
                RectTransformUtility.RectangleContainsScreenPoint((RectTransform)_materialsDropdown.transform, mouse, null))
                return true;
            return false;
        }

        /// <summary>Icon cell width in pixels, scaled by the user's icon-scale setting.</summary>
        internal static float CellSpacing(Hud hud)
        {
            // Falls back to 64 px when the HUD is missing or reports no spacing, so the divisions
            // below never see zero.
            float vanilla = hud != null && hud.m_pieceIconSpacing > 0f ? hud.m_pieceIconSpacing : 64f;
            // The scale setting is clamped to 0.5 to 2, so with 64 px vanilla spacing a cell is 32
            // to 128 px.
            return vanilla * Mathf.Clamp(AAABuildMenuPlugin.IconScale.Value, 0.5f, 2f);
        }

        /// <summary>How many icons fit across the viewport at the current cell size, leaving
        /// the scrollbar gutter free.</summary>
        internal static int ComputeColumns(Hud hud)
        {
            // Without a HUD there is no cell size to measure, so the default column count is
            // returned.
            if (hud == null) return 15;
            float spacing = CellSpacing(hud);
            float viewport = _scrollRect != null && _scrollRect.viewport != null
                ? _scrollRect.viewport.rect.width
                : 15 * spacing;
            // The 0.01 absorbs float error so an exact fit is not floored one column short. With a
            // 970 wide viewport and 64 px cells, (970 - 10) / 64 = 15 columns. The result stays
            // within 1 to 64, so a tiny or zero viewport still yields one column.
            return Mathf.Clamp(Mathf.FloorToInt((viewport - ScrollbarGutter) / spacing + 0.01f), 1, 64);
        }

        /// <summary>Rows needed to hold <paramref name="count"/> icons at the current column count.</summary>
        internal static int RowCount(int count) => Mathf.Max(1, Mathf.CeilToInt(count / (float)Columns));

        // GetPrefabName allocates and is called per piece on every refresh; this makes it a
        // lookup. Pieces live for the whole game, so keying on reference is safe.
        private static readonly Dictionary<Piece, string> _prefabNameCache = new Dictionary<Piece, string>();
        private static readonly Dictionary<Piece.PieceCategory, List<Piece>> _categoryMasters = new Dictionary<Piece.PieceCategory, List<Piece>>();

        internal static int Columns = 15;
        internal static Piece SelectedPiece;

        private static string PrefabName(Piece piece)
        {
            if (piece == null) return string.Empty;
            if (_prefabNameCache.TryGetValue(piece, out var cached)) return cached;
            var value = global::Utils.GetPrefabName(piece.gameObject);
            _prefabNameCache[piece] = value;
            return value;
        }

        // Raised whenever the filtered view has to be recomputed.
        public static bool NeedsRefresh { get; set; }
        public static bool IsInitialized => _isInitialized;

        // --- UI References ---------------------------------------------
        private static GameObject _searchBarObject = null;
        private static TMP_InputField _searchInputField = null;
        private static ScrollRect _scrollRect = null;
        private static GameObject _clearSearchButton = null;
        private static readonly PieceFilterState _currentFilter = new PieceFilterState();

        private static GameObject _filterButtonRow = null;
        private static FilterButton _allButton = null;

        private static FilterButton _recentButton = null;

        private static FilterButton _canCraftButton = null;
        private static FilterButton _missingMaterialsButton = null;
        private static FilterButton _favoritesButton = null;

        private static GameObject _sortButton = null;
        private static TMP_Text _sortButtonText = null;

        private static TMP_Text _matchCountText = null;

        private static GameObject _materialsButton = null;
        private static GameObject _materialsDropdown = null;
        private static TMP_InputField _materialsSearchField = null;
        private static RectTransform _materialsListContent = null;
        private static readonly HashSet<string> _selectedMaterials = new HashSet<string>();
        private static readonly Dictionary<GameObject, GameObject> _favoriteStars = new Dictionary<GameObject, GameObject>();
        private static readonly Dictionary<GameObject, GameObject> _favoriteBorders = new Dictionary<GameObject, GameObject>();
        private static Sprite _favoriteBorderSprite = null;
        private static readonly Dictionary<GameObject, GameObject> _pinIndicators = new Dictionary<GameObject, GameObject>();

        // One subscription across rebuilds: left on, every config save would stack another RebuildEnhancedUI.
        private static bool _pinConfigHooked;

        // Coalesces keystrokes: only the last edit triggers a rebuild instead of one per key.
        private static Coroutine _searchDebounceCoroutine = null;
        private const float SearchDebounceDelay = 0.15f;

        // --- scroll container state ------------------------------------
        // The ScrollRect borrows the client menu's RectTransform. Its native layout is cached once.
        private static Vector2 _origContentSize;
        private static Vector2 _origContentAnchoredPos;
        private static bool _origCaptured;
        /// <summary>
        /// A value outside any real category, so the first render always counts as a category
        /// change and scrolls to the top.
        /// </summary>
        private static Piece.PieceCategory _lastScrollCategory = unchecked((Piece.PieceCategory)(-999));

        // The piece-list mask is shrunk once to make room for the header strips; the original
        // offset is kept so a rebuild can restore it before reserving again.
        private static bool _maskAdjusted;
        private static Vector2 _origMaskOffsetMax;
        private static bool _origMaskCaptured;

        // --- header strip sizes -----------------------------------------
        private const float SearchStripHeight = 30f;
        private const float FilterStripHeight = 26f;
        private const float CountStripHeight = 18f;
        private const float StripGap = 2f;

        // --- materials dropdown layout ----------------------------------
        private const float MatDropdownPad = 4f;
        private const float MatSearchHeight = 26f;
        private const float MatScrollbarWidth = 9f;

        // --- window state ----------------------------------------------
        private static Vector2 _origWindowSize;
        private static Vector2 _origWindowPos;
        private static bool _origWinCaptured;

        public static void InitializeUI(Hud hud)
        {
            // A second call is ignored once initialization has succeeded. After a failure the flag
            // stays false, so a later call retries.
            if (_isInitialized || hud == null) return;

            try
            {
                AAABuildMenuPlugin.AAABuildMenuLogger.LogInfo("Initializing Enhanced Build Menu...");
                _hud = hud;

                // Order matters: both sprite caches must be filled before any styling call, and
                // the saved window size must be applied before the scroll view and strips measure
                // the mask.
                CacheVanillaButtonSprite(hud);
                CloneVanillaButtonStyle();
                ApplySavedWindowTransform(hud);
                SetupScrollView(hud);
                BuildHeaderUI(hud);
                HookPinIndicatorConfig();
                HookLiveConfig();

                _isInitialized = true;
                AAABuildMenuPlugin.AAABuildMenuLogger.LogInfo("Enhanced Build Menu initialized successfully!");
            }
            catch (Exception ex)
            {
                AAABuildMenuPlugin.AAABuildMenuLogger.LogError("Failed to initialize Enhanced Build Menu: " + ex.Message);
                AAABuildMenuPlugin.AAABuildMenuLogger.LogError(ex.StackTrace);
                // Left false so Active stays off and the other entry points do nothing on a
                // half-built UI.
                _isInitialized = false;
            }
        }

        /// <summary>Creates the header strips and grips that the current settings ask for.</summary>
        private static void BuildHeaderUI(Hud hud)
        {
            // The header space is reserved before the strips are created, because
            // AnchorAboveViewport reads the mask's already-shrunk top edge.
            ReserveHeaderSpace(hud);

            if (AAABuildMenuPlugin.EnableResize.Value.IsOn())
            {
                CreateResizeHandle(hud);
                CreateMoveHandle(hud);
            }
            if (AAABuildMenuPlugin.EnableSearch.Value.IsOn()) CreateSearchBar(hud);
            if (AAABuildMenuPlugin.EnableFilters.Value.IsOn()) CreateFilterButtons(hud);
            if (AAABuildMenuPlugin.ShowMatchCount.Value.IsOn()) CreateMatchCountLabel(hud);

            // Grips stay on top of the strips so they remain clickable.
            _resizeHandle?.SetAsLastSibling();
            _moveHandle?.SetAsLastSibling();
        }

        /// <summary>Tears down the header UI and builds it again from the current settings.</summary>
        private static void RebuildEnhancedUI()
        {
            if (!_isInitialized || _hud == null) return;

            try
            {
                if (_searchBarObject != null) UnityEngine.Object.Destroy(_searchBarObject);
                if (_filterButtonRow != null) UnityEngine.Object.Destroy(_filterButtonRow);
                if (_matchCountText != null) UnityEngine.Object.Destroy(_matchCountText.gameObject);
                if (_materialsDropdown != null) UnityEngine.Object.Destroy(_materialsDropdown);
                if (_resizeHandle != null) UnityEngine.Object.Destroy(_resizeHandle.gameObject);
                if (_moveHandle != null) UnityEngine.Object.Destroy(_moveHandle.gameObject);

                _searchBarObject = null;
                _filterButtonRow = null;
                _matchCountText = null;
                // The materials button and sort button die with the filter row, and the dropdown
                // search field dies with the dropdown. Only their references need clearing here.
                _materialsButton = null;
                _materialsDropdown = null;
                _materialsSearchField = null;
                _resizeHandle = null;
                _moveHandle = null;
                _sortButton = null;
                _sortButtonText = null;
                _recentButton = null;
                _allButton = null;
                _favoritesButton = null;
                _missingMaterialsButton = null;
                _canCraftButton = null;

                // Undo the header reservation so it is recomputed for the new strip set.
                if (_origMaskCaptured && _hud.m_pieceListMask != null)
                    _hud.m_pieceListMask.offsetMax = _origMaskOffsetMax;
                // Cleared so ReserveHeaderSpace shrinks the mask again for the new strip set
                // instead of returning early.
                _maskAdjusted = false;

                // The new buttons start inactive and the new search box empty, so the filters are
                // cleared to match them; a filter whose control the new settings leave out could
                // not be turned off otherwise. The view is then recomputed.
                ClearFilterState();
                BuildHeaderUI(_hud);
                NeedsRefresh = true;
            }
            catch (Exception ex)
            {
                AAABuildMenuPlugin.AAABuildMenuLogger.LogError("Error rebuilding enhanced UI: " + ex.Message);
            }
        }

        // Rebuilds on any enhanced UI setting change, so toggles apply without relogging.
        private static bool _liveConfigHooked;
        private static void HookLiveConfig()
        {
            // Every setting subscribes this same local function, so one change triggers one
            // rebuild.
            void Rebuild(object _, EventArgs __) => RebuildEnhancedUI();
            // Guarded: a second subscription would rebuild the UI twice on every save.
            if (_liveConfigHooked) return;
            _liveConfigHooked = true;
            AAABuildMenuPlugin.EnableSearch.SettingChanged += Rebuild;
            AAABuildMenuPlugin.EnableFilters.SettingChanged += Rebuild;
            AAABuildMenuPlugin.ShowMatchCount.SettingChanged += Rebuild;
            AAABuildMenuPlugin.EnableResize.SettingChanged += Rebuild;
            AAABuildMenuPlugin.EnableRecentFilter.SettingChanged += Rebuild;
            AAABuildMenuPlugin.SearchAllCategories.SettingChanged += Rebuild;
            // Sort has a direct handle, so it updates the label and the list without a
            // full rebuild.
            AAABuildMenuPlugin.DefaultSortMode.SettingChanged += (_, __) =>
            {
                UpdateSortButtonLabel();
                NeedsRefresh = true;
            };
        }

        // --- scroll view -----------------------------------------------
        // The native piece-list mask becomes the ScrollRect viewport and the native piece-list
        // root its content.
        private const float ScrollbarWidth = 9f; // viewport reserve for the custom scrollbar
        private static void SetupScrollView(Hud hud)
        {
            if (hud.m_pieceListRoot == null || hud.m_pieceListMask == null)
            {
                AAABuildMenuPlugin.AAABuildMenuLogger.LogWarning("Piece list root/mask is null, cannot setup scroll view");
                return;
            }

            Transform viewport = hud.m_pieceListMask.transform;
            // An existing ScrollRect is reused, so calling this again does not stack components.
            _scrollRect = viewport.GetComponent<ScrollRect>();
            if (_scrollRect == null) _scrollRect = viewport.gameObject.AddComponent<ScrollRect>();

            // Cache the native layout once.
            RectTransform grid = hud.m_pieceListRoot;
            // Captured only once. Later calls would read the layout this method already changed.
            if (!_origCaptured)
            {
                _origContentSize = grid.sizeDelta;
                _origContentAnchoredPos = grid.anchoredPosition;
                _origCaptured = true;
            }

            // The ScrollRect drives the native grid directly, so the native piece list scrolls
            // instead of a copy of it.
            _scrollRect.content = grid;
            _scrollRect.viewport = hud.m_pieceListMask;
            _scrollRect.horizontal = false;
            _scrollRect.vertical = true;
            // Clamped movement prevents overscroll past the first and last row, which would
            // otherwise show empty space.
            _scrollRect.movementType = ScrollRect.MovementType.Clamped;
            _scrollRect.inertia = true;
            _scrollRect.decelerationRate = 0.135f;

            float spacing = hud.m_pieceIconSpacing > 0f ? hud.m_pieceIconSpacing : 64f;
            _scrollRect.scrollSensitivity = spacing * 4f;   // four rows per notch

            // Adds a clip only when none exists, so rows scrolled out of view are hidden without
            // doubling an existing mask.
            if (hud.m_pieceListMask.GetComponent<Mask>() == null &&
                hud.m_pieceListMask.GetComponent<RectMask2D>() == null)
                hud.m_pieceListMask.gameObject.AddComponent<RectMask2D>();

            // Added only when the mask has no Graphic. The ScrollRect needs a raycast target to
            // receive drags over empty space between icons.
            if (hud.m_pieceListMask.GetComponent<Graphic>() == null)
            {
                var maskImage = hud.m_pieceListMask.gameObject.AddComponent<Image>();
                maskImage.color = new Color(0, 0, 0, 0);   // invisible, but receives drags
                maskImage.raycastTarget = true;
            }

            CreateScrollbar(hud);

            AAABuildMenuPlugin.AAABuildMenuLogger.LogInfo("ScrollRect configured successfully");
        }

        // --- UI construction helpers ------------------------------------

        /// <summary>
        /// Finds the game's TMP font asset by borrowing one from the vanilla build-selection text,
        /// falling back to any loaded font asset.
        /// </summary>
        private static TMP_FontAsset _uiFont = null;
        internal static TMP_FontAsset GetUiFont(Hud hud)
        {
            if (_uiFont != null) return _uiFont;
            // The vanilla build-selection font comes first so the text matches the game. Otherwise
            // any loaded font is used, which may be null.
            if (hud != null && hud.m_buildSelection != null && hud.m_buildSelection.font != null)
                _uiFont = hud.m_buildSelection.font;
            else
                _uiFont = Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
                          .FirstOrDefault();
            return _uiFont;
        }

        /// <summary>
        /// Creates a TMP text with font, size, colour, and alignment pre-applied.
        /// </summary>
        internal static TMP_Text CreateText(Transform parent, string name, TMP_FontAsset font, float fontSize,
            Color color, TextAlignmentOptions align, bool stretch = false)
        {
            var go = new GameObject(name);
            // Built while inactive so the component's Awake and OnEnable see the final font and
            // size, not the defaults.
            go.SetActive(false);          // configured before Awake runs
            go.transform.SetParent(parent, false);

            var text = go.AddComponent<TextMeshProUGUI>();
            if (font != null) text.font = font;   // untouched, TMP falls back to its default - fine
            text.fontSize = fontSize;
            text.color = color;
            text.alignment = align;

            if (stretch)
            {
                var rt = text.rectTransform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.sizeDelta = Vector2.zero;
                rt.anchoredPosition = Vector2.zero;
            }

            go.SetActive(true);
            return text;
        }

        private static GameObject _tooltipPrefab = null;

        /// <summary>Borrow a live UITooltip's own prefab reference so every new tooltip renders.</summary>
        private static GameObject GetTooltipPrefab(Hud hud)
        {
            if (_tooltipPrefab != null) return _tooltipPrefab;

            // Falls back to any tooltip under the selection window, including inactive ones, when
            // the icon prefab has none. The result is cached only once a prefab is found, so a
            // miss is retried on the next call.
            UITooltip prototype =
                (hud.m_pieceIconPrefab != null ? hud.m_pieceIconPrefab.GetComponent<UITooltip>() : null);
            if (prototype == null || prototype.m_tooltipPrefab == null)
                prototype = hud.m_pieceSelectionWindow.GetComponentInChildren<UITooltip>(true);

            if (prototype != null) _tooltipPrefab = prototype.m_tooltipPrefab;
            return _tooltipPrefab;
        }

        /// <summary>Attach a tooltip that uses the vanilla tooltip prefab.</summary>
        internal static UITooltip AddTooltip(GameObject go, string text, Hud hud)
        {
            var tooltip = go.AddComponent<UITooltip>();
            tooltip.m_text = text;
            GameObject prefab = GetTooltipPrefab(hud);
            // With no prefab found, the tooltip keeps its own default.
            if (prefab != null) tooltip.m_tooltipPrefab = prefab;
            return tooltip;
        }

        /// <summary>
        /// Builds a right-edge vertical scrollbar sitting in the gutter we reserved, styled with
        /// the native button sprite so it matches.
        /// </summary>
        private static void CreateScrollbar(Hud hud)
        {
            var go = new GameObject("EnhancedMenuScrollbar");
            go.transform.SetParent(hud.m_pieceListMask.transform, false);

            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(1, 0);
            rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(1, 0.5f);
            // Sits 1 px in from the right edge, inside the gutter, so it does not overlap icons.
            rt.anchoredPosition = new Vector2(-1f, 0);
            rt.sizeDelta = new Vector2(ScrollbarWidth, 0);

            var trackImg = go.AddComponent<Image>();
            StyleButtonImage(trackImg);
            trackImg.color = new Color(0.191f, 0.078f, 0.078f, 1f);

            var handleGo = new GameObject("Handle");
            handleGo.transform.SetParent(go.transform, false);
            var handleRt = handleGo.AddComponent<RectTransform>();
            handleRt.anchorMin = Vector2.zero;
            handleRt.anchorMax = Vector2.one;
            handleRt.sizeDelta = Vector2.zero;
            var handleImg = handleGo.AddComponent<Image>();
            StyleButtonImage(handleImg);
            handleImg.color = new Color(0.8529f, 0.725f, 0.5331f, 1f);

            var scrollbar = go.AddComponent<Scrollbar>();
            scrollbar.handleRect = handleRt;
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.targetGraphic = handleImg;
            DisableNavigationAndSelection(scrollbar);
            _scrollRect.verticalScrollbar = scrollbar;
            // AutoHide hides the bar when every row fits in the viewport.
            _scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            AAABuildMenuPlugin.AAABuildMenuLogger.LogDebug("Scrollbar created successfully");
        }

        // --- refresh ----------------------------------------------------
        public static void RenderPieceList(Hud hud, Player player, Vector2Int selectedNr, Piece.PieceCategory category, bool updateAllBuildStatuses)
        {
            // Treated as an empty list when the player returns null, so the loop below just hides
            // every slot.
            var pieces = player.GetBuildPieces() ?? new List<Piece>();
            int count = pieces.Count;

            // Recomputed per refresh so the grid tracks the viewport and the icon-scale setting.
            Columns = ComputeColumns(hud);

            // Selection arrives as grid coordinates; it is flattened at the current column count
            // so it can index the piece list. With 15 columns, (3, 2) becomes 2 * 15 + 3 = 33. An
            // index past the list leaves SelectedPiece unchanged.
            int selection = selectedNr.y * Columns + selectedNr.x;
            if (selection >= 0 && selection < count) SelectedPiece = pieces[selection];

            // At least one icon is built even for an empty list, so the grid always keeps its
            // prefab-built slot.
            EnsureIconCount(hud, Mathf.Max(count, 1));

            float spacing = CellSpacing(hud);

            // Grid coordinates are derived from the flat index at the current column count.
            for (int i = 0; i < hud.m_pieceIcons.Count; i++)
            {
                Hud.PieceIconData data = hud.m_pieceIcons[i];
                if (data?.m_go == null) continue;

                int x = i % Columns;
                int y = i / Columns;

                if (i < count)
                {
                    Piece piece = pieces[i];
                    if (!data.m_go.activeSelf) data.m_go.SetActive(true);

                    // Anchored to the grid's top-left corner and written every refresh, so the
                    // icons follow the current cell size and column count.
                    var rt = (RectTransform)data.m_go.transform;
                    // Anchored top-left so a positive y grows downward. With 64 px cells, index 17
                    // at 15 columns lands at (2 * 64, -1 * 64) = (128, -64).
                    rt.anchorMin = new Vector2(0f, 1f);
                    rt.anchorMax = new Vector2(0f, 1f);
                    rt.localScale = Vector3.one;
                    rt.sizeDelta = new Vector2(spacing, spacing);
                    rt.anchoredPosition = new Vector2(x * spacing, -y * spacing);

                    data.m_marker.SetActive(new Vector2Int(x, y) == selectedNr);
                    data.m_icon.sprite = piece.m_icon;
                    data.m_icon.enabled = true;
                    data.m_tooltip.m_text = piece.m_name;
                    data.m_upgrade.SetActive(piece.m_isUpgrade);
                }
                else
                {
                    // Slots past the end of the list are cleared and hidden.
                    data.m_marker.SetActive(false);
                    data.m_icon.enabled = false;
                    data.m_tooltip.m_text = "";
                    data.m_upgrade.SetActive(false);
                    if (data.m_go.activeSelf) data.m_go.SetActive(false);
                }
            }

            hud.UpdatePieceBuildStatus(pieces, player);

            // The full status sweep runs only when asked for or when the category changed.
            if (updateAllBuildStatuses || hud.m_lastPieceCategory != category)
            {
                hud.UpdatePieceBuildStatusAll(pieces, player);
                hud.m_lastPieceCategory = category;
            }

            // A category change is a fresh view.
            bool categoryChanged = category != _lastScrollCategory;
            _lastScrollCategory = category;

            // Sized after the column count is recomputed, so the scroll range matches the current
            // layout.
            UpdateScrollViewContentSize(count, spacing);
            UpdateMatchCount(count);

            if (categoryChanged)
            {
                ScrollToTop();
                // With all-category search active, switching tabs changes the source list, so the
                // view is marked stale.
                if (GlobalActive()) NeedsRefresh = true;
            }

            // Favourites and pin indicators are driven from here, once per refresh.
            if (AAABuildMenuPlugin.EnableEnhancedMenu.Value.IsOn())
            {
                UpdateFavoriteStars(hud, pieces);
                UpdatePinIndicators(hud, pieces);
            }
        }

        /// <summary>
        /// Builds enough piece-icon widgets to cover <paramref name="required"/> slots.
        /// Existing ones are reused; the rest are cloned from the native prefab.
        /// </summary>
        private static void EnsureIconCount(Hud hud, int required)
        {
            // Grows only. Extra icons are never destroyed; they are hidden by the render loop.
            while (hud.m_pieceIcons.Count < required)
                hud.m_pieceIcons.Add(CreatePieceIcon(hud));
        }

        /// <summary>Clones the native piece-icon prefab and wires its input handler.</summary>
        private static Hud.PieceIconData CreatePieceIcon(Hud hud)
        {
            // Parented under the scroll content so new icons scroll and clip with the rest.
            GameObject go = UnityEngine.Object.Instantiate(hud.m_pieceIconPrefab, hud.m_pieceListRoot);

            var data = new Hud.PieceIconData
            {
                m_go = go,
                m_tooltip = go.GetComponent<UITooltip>(),
                m_icon = go.transform.Find("icon").GetComponent<Image>(),
                m_marker = go.transform.Find("selected").gameObject,
                m_upgrade = go.transform.Find("upgrade").gameObject,
            };
            // Sets the same colour the native build menu gives its icons.
            data.m_icon.color = Hud.s_colorRedBlueZeroAlpha;

            var ih = go.GetComponent<UIInputHandler>();
            if (ih != null)
            {
                ih.m_onLeftDown += hud.OnLeftClickPiece;
                ih.m_onRightDown += hud.OnRightClickPiece;
                ih.m_onPointerEnter += hud.OnHoverPiece;
                ih.m_onPointerExit += hud.OnHoverPieceExit;
            }

            return data;
        }

        /// <summary>
        /// Grid coordinates of the given icon, or <c>(-1, -1)</c> if it is not one of
        /// the current icons or the input is null. Works with the flat index at the
        /// current column count.
        /// </summary>
        public static Vector2Int GetSelectedGridAll(Hud hud, UIInputHandler ih)
        {
            if (hud?.m_pieceIcons == null || ih == null) return new Vector2Int(-1, -1);

            for (int i = 0; i < hud.m_pieceIcons.Count; i++)
            {
                if (hud.m_pieceIcons[i]?.m_go == ih.gameObject)
                    return new Vector2Int(i % Columns, i / Columns);
            }
            return new Vector2Int(-1, -1);
        }

        /// <summary>
        /// Recomputes the content size from this menu's own row count, with a quarter-cell
        /// margin below the last row.
        /// </summary>
        private static void UpdateScrollViewContentSize(int pieceCount, float spacing)
        {
            if (_scrollRect == null || _scrollRect.content == null) return;

            int rows = Mathf.Max(1, Mathf.CeilToInt(pieceCount / (float)Columns));
            // With 40 pieces at 15 columns and 64 px cells there are 3 rows: 3 * 64 + 16 = 208 px
            // tall.
            float height = rows * spacing + spacing * 0.25f;
            _scrollRect.content.sizeDelta = new Vector2(Columns * spacing, height);
        }

        private static void ScrollToTop()
        {
            PinContentTop();
        }

        /// <summary>
        /// Pin the content part of the menu to the top.
        /// </summary>
        private static void PinContentTop()
        {
            if (_scrollRect == null || _scrollRect.content == null) return;
            // The normalized position alone can be overridden by inertia or an unchanged layout,
            // so the anchored y is also forced to 0, the top.
            _scrollRect.verticalNormalizedPosition = 1f;

            var pos = _scrollRect.content.anchoredPosition;
            _scrollRect.content.anchoredPosition = new Vector2(pos.x, 0f);
        }

        // --- filter / sort entry points --------------------------------
        /// <summary>
        /// True when any filter is active. False means the menu shows the unfiltered list.
        /// </summary>
        private static bool HasActiveFilter()
        {
            return !string.IsNullOrWhiteSpace(_currentFilter.SearchTerm)
                || _selectedMaterials.Count > 0
                || _currentFilter.ShowOnlyCraftable
                || _currentFilter.ShowMissingMaterials
                || _currentFilter.ShowFavoritesOnly
                || _currentFilter.ShowRecentOnly
                || _currentFilter.ShowAll;
        }

        /// <summary>True when either the filter flags or the sort config are active.
        /// Gates <see cref="ApplyFilter"/> entirely so an idle menu costs nothing.</summary>
        private static bool NeedsCustomView()
        {
            // Also true when a non-vanilla sort is chosen, because sorting rewrites the native
            // list just like a filter does.
            return HasActiveFilter()
                || AAABuildMenuPlugin.DefaultSortMode.Value != AAABuildMenuPlugin.PieceSortMode.Vanilla;
        }

        private static bool GlobalActive()
        {
            // Search reaches across categories only while a filter is set. With nothing set, each
            // tab keeps its own list.
            return AAABuildMenuPlugin.SearchAllCategories.Value.IsOn() && HasActiveFilter();
        }

        /// <summary>Called from the pieceTable setter - the only place where the
        /// native list is guaranteed to be a pristine master copy rather than a
        /// previously filtered view.</summary>
        public static void CaptureMasterAndApply(Player player, PieceTable pieceTable)
        {
            // Only the local player's table is captured. Other players' tables would overwrite the
            // masters.
            if (!_isInitialized || player == null || pieceTable == null || player != Player.m_localPlayer) return;

            // Cleared first so categories missing from the new table do not keep stale lists.
            _categoryMasters.Clear();
            for (int i = 0; i < pieceTable.m_availablePieces.Count; i++)
                _categoryMasters[(Piece.PieceCategory)i] = new List<Piece>(pieceTable.m_availablePieces[i]);

            if (NeedsCustomView()) ApplyFilter(player, pieceTable, false);
        }

        /// <summary>
        /// Deduplicated union of every master list, since several categories can share pieces.
        /// </summary>
        private static List<Piece> GetGlobalAggregate()
        {
            var seen = new HashSet<Piece>();
            var all = new List<Piece>();
            foreach (var list in _categoryMasters.Values)
                foreach (var p in list)
                    if (p != null && seen.Add(p)) all.Add(p);
            return all;
        }
        public static void ApplyFilter(Player player, PieceTable pieceTable, bool scrollToTop)
        {
            if (!_isInitialized || player == null || pieceTable == null) return;

            var category = pieceTable.GetSelectedCategory();
            int idx = (int)category;
            // An out-of-range category leaves the list untouched instead of throwing.
            if (idx < 0 || idx >= pieceTable.m_availablePieces.Count) return;

            // Without a captured master, the current native list is taken as the master. That is
            // correct only if it has not already been filtered.
            if (!_categoryMasters.TryGetValue(category, out var master))
            {
                master = new List<Piece>(pieceTable.m_availablePieces[idx]);
                _categoryMasters[category] = master;
            }

            // Remember the selected placement piece so we can re-anchor
            // the highlight to it afterwards - blindly resetting it to 0 could
            // point at a piece that no longer exists.
            Piece previouslySelected = SelectedPiece ?? pieceTable.GetSelectedPiece();
            List<Piece> view = ComputeView(
                GlobalActive() ? GetGlobalAggregate() : master, player);

            // Mutate the list the game already holds rather than swapping in a new
            // one, so any native code with a cached reference stays consistent.
            List<Piece> live = pieceTable.m_availablePieces[idx];
            live.Clear();
            live.AddRange(view);

            // Guard the highlight: if the selection is still valid in the new list
            // keep it, otherwise fall back to index 0.
            int selectedIdx = previouslySelected != null ? view.IndexOf(previouslySelected) : -1;
            // Falls back to slot 0 when the piece is gone or no piece was selected. In an empty
            // view that is cleared to null below.
            if (selectedIdx < 0) selectedIdx = 0;
            // Written as grid coordinates at the current column count. Index 20 at 15 columns
            // gives (5, 1).
            pieceTable.SetSelected(new Vector2Int(selectedIdx % Columns, selectedIdx / Columns));
            // Checked against the view length, since a view with zero pieces has no index 0.
            Piece newSelected = selectedIdx < view.Count ? view[selectedIdx] : null;
            SelectedPiece = newSelected;
            // Rebuild the placement ghost only when the selection moved to a different piece.
            if (newSelected != null && !ReferenceEquals(previouslySelected, newSelected)
                && player.m_placementGhost != null)
            {
                player.SetupPlacementGhost();
            }

            // Cleared here so the caller's refresh flag does not run the same filter again next
            // frame.
            NeedsRefresh = false;
            if (scrollToTop) ScrollToTop();
        }

        // Pure transformation of the cached master list. Applies search, filters and sort.
        private static List<Piece> ComputeView(List<Piece> source, Player player)
        {
            IEnumerable<Piece> query = source.Where(p => p != null);

            // Structured query, see SearchQuery. Empty query means no search applied.
            var searchQuery = SearchQuery.Parse(_currentFilter.SearchTerm);
            // Run in the order written: search, materials, craft state, favourites, then recent or
            // sort.
            if (!searchQuery.IsEmpty) query = query.Where(searchQuery.Matches);

            if (_selectedMaterials.Count > 0)
                query = query.Where(PieceUsesAnySelectedMaterial);

            // The two craft filters exclude each other. If both flags are somehow set, craftable
            // wins.
            if (_currentFilter.ShowOnlyCraftable)
                query = query.Where(p => player.HaveRequirements(p, Player.RequirementMode.CanBuild));
            else if (_currentFilter.ShowMissingMaterials)
                query = query.Where(p => !player.HaveRequirements(p, Player.RequirementMode.CanBuild));

            if (_currentFilter.ShowFavoritesOnly)
                query = query.Where(p => BuildMenuDataManager.IsFavorite(global::Utils.GetPrefabName(p.gameObject)));

            // The recent filter returns early, so its recency order replaces the chosen sort mode.
            // Pieces are ordered by their position in the recent list.
            if (_currentFilter.ShowRecentOnly)
            {
                var recent = BuildMenuDataManager.GetRecentPieces();
                return query.Where(p => recent.Contains(global::Utils.GetPrefabName(p.gameObject)))
                    .OrderBy(p => recent.IndexOf(global::Utils.GetPrefabName(p.gameObject))).ToList();
            }

            return ApplySort(query).ToList();
        }

        private static bool PieceUsesAnySelectedMaterial(Piece piece)
        {
            if (piece?.m_resources == null) return false;
            foreach (var req in piece.m_resources)
            {
                if (req?.m_resItem == null) continue;
                // Lower-cased to match the tokens stored by the material picker.
                var prefab = global::Utils.GetPrefabName(req.m_resItem.gameObject).ToLowerInvariant();
                if (_selectedMaterials.Contains(prefab)) return true;
            }
            return false;
        }

        private static IEnumerable<Piece> ApplySort(IEnumerable<Piece> pieces)
        {
            switch (AAABuildMenuPlugin.DefaultSortMode.Value)
            {
                case AAABuildMenuPlugin.PieceSortMode.Alphabetical:
                    // Localized names are compared case-insensitively, so the order follows what
                    // the player reads.
                    return pieces.OrderBy(p => Localization.instance.Localize(p.m_name),
                        StringComparer.OrdinalIgnoreCase);
                case AAABuildMenuPlugin.PieceSortMode.Cost:
                    // Cost is the plain sum of required amounts, with no weight per material.
                    return pieces.OrderBy(TotalResourceCost);
                case AAABuildMenuPlugin.PieceSortMode.UsageFrequency:
                    // Most-used pieces come first. Pieces never used count as 0 and sort last.
                    return pieces.OrderByDescending(p =>
                        BuildMenuDataManager.GetUsageCount(global::Utils.GetPrefabName(p.gameObject)));
                default:
                    return pieces;  // the native order, which is what master holds already
            }
        }

        /// <summary>
        /// Sum of a piece's resource amounts.
        /// </summary>
        private static int TotalResourceCost(Piece piece)
        {
            if (piece.m_resources == null) return 0;
            int total = 0;
            foreach (var req in piece.m_resources)
                total += req != null ? req.m_amount : 0;
            return total;
        }

        // --- search bar -------------------------------------------------
        //
        // Parented to the piece selection window and placed above the viewport, so the first
        // grid row is never hidden underneath the input.
        private static void CreateSearchBar(Hud hud)
        {
            TMP_FontAsset font = GetUiFont(hud);

            _searchBarObject = new GameObject("EnhancedMenuSearchBar");
            _searchBarObject.SetActive(false);      // configured before Awake runs
            _searchBarObject.transform.SetParent(hud.m_pieceSelectionWindow.transform, false);

            var searchBarRect = _searchBarObject.AddComponent<RectTransform>();
            AnchorAboveViewport(hud, searchBarRect, SearchStripOffset(), SearchStripHeight);

            var searchBackground = _searchBarObject.AddComponent<Image>();
            StyleButtonImage(searchBackground);
            searchBackground.color = new Color(0f, 0f, 0f, 0.65f);

            var inputFieldGo = new GameObject("InputField");
            inputFieldGo.transform.SetParent(_searchBarObject.transform, false);

            var inputRect = inputFieldGo.AddComponent<RectTransform>();
            inputRect.anchorMin = Vector2.zero;
            inputRect.anchorMax = Vector2.one;
            inputRect.offsetMin = new Vector2(6f, 3f);
            // The 36 px on the right leave room for the 26 px clear button plus its 4 px margin.
            inputRect.offsetMax = new Vector2(-36f, -3f);   // right edge reserves room for the clear button

            _searchInputField = inputFieldGo.AddComponent<TMP_InputField>();

            // Text viewport with a mask so typed text and placeholder are clipped.
            var textAreaGo = new GameObject("TextArea");
            textAreaGo.transform.SetParent(inputFieldGo.transform, false);
            var textAreaRect = textAreaGo.AddComponent<RectTransform>();
            textAreaRect.anchorMin = Vector2.zero;
            textAreaRect.anchorMax = Vector2.one;
            textAreaRect.offsetMin = new Vector2(8f, 0f);
            textAreaRect.offsetMax = new Vector2(-8f, 0f);
            // Clips long text to the field instead of letting it spill out.
            textAreaGo.AddComponent<RectMask2D>();

            TMP_Text placeholder = CreateText(textAreaGo.transform, "Placeholder", font, 14f,
                new Color(0.6f, 0.6f, 0.6f, 0.6f), TextAlignmentOptions.MidlineLeft, stretch: true);
            placeholder.text = Localization.instance.Localize("$aaabuildmenu_search_placeholder");

            TMP_Text inputText = CreateText(textAreaGo.transform, "Text", font, 14f,
                Color.white, TextAlignmentOptions.MidlineLeft, stretch: true);

            _searchInputField.textViewport = textAreaRect;
            _searchInputField.textComponent = inputText;
            _searchInputField.placeholder = placeholder;
            _searchInputField.fontAsset = font;
            _searchInputField.pointSize = 14f;
            _searchInputField.lineType = TMP_InputField.LineType.SingleLine;
            // Input is capped at 100 characters.
            _searchInputField.characterLimit = 100;
            // Edits reach the filter only through the debounce below.
            _searchInputField.onValueChanged.AddListener(OnSearchTextChanged);

            DisableNavigationAndSelection(_searchInputField);

            CreateClearButton(hud, font);
            _searchBarObject.SetActive(true);
            AAABuildMenuPlugin.AAABuildMenuLogger.LogInfo("Search bar created successfully");
        }

        private static void CreateClearButton(Hud hud, TMP_FontAsset font)
        {
            _clearSearchButton = new GameObject("ClearButton");
            // Stays hidden until the first character is typed.
            _clearSearchButton.SetActive(false);    // hidden until there is text to clear
            _clearSearchButton.transform.SetParent(_searchBarObject.transform, false);

            var buttonRect = _clearSearchButton.AddComponent<RectTransform>();
            buttonRect.anchorMin = new Vector2(1f, 0.5f);
            buttonRect.anchorMax = new Vector2(1f, 0.5f);
            buttonRect.pivot = new Vector2(1f, 0.5f);
            buttonRect.anchoredPosition = new Vector2(-4f, 0f);
            buttonRect.sizeDelta = new Vector2(26f, 26f);

            var buttonImage = _clearSearchButton.AddComponent<Image>();

            var button = _clearSearchButton.AddComponent<Button>();
            StyleVanillaButton(button, buttonImage);
            button.onClick.AddListener(ClearSearch);
            AttachClickSfx(_clearSearchButton);

            TMP_Text label = CreateText(_clearSearchButton.transform, "Text", font, 18f, Color.white,
                TextAlignmentOptions.Center, stretch: true);
            label.text = "X";

            AAABuildMenuPlugin.AAABuildMenuLogger.LogDebug("Clear button created");
        }

        private static void OnSearchTextChanged(string text)
        {
            if (_clearSearchButton != null)
                _clearSearchButton.SetActive(!string.IsNullOrEmpty(text));

            // Only the final state of a burst of typing triggers the rebuild.
            if (Hud.instance == null) return;
            // Each keystroke cancels the pending wait, so only the last edit, 0.15 s after typing
            // stops, updates the filter.
            if (_searchDebounceCoroutine != null)
                Hud.instance.StopCoroutine(_searchDebounceCoroutine);
            _searchDebounceCoroutine = Hud.instance.StartCoroutine(DebounceSearch(text));
        }

        private static IEnumerator DebounceSearch(string text)
        {
            yield return new WaitForSeconds(SearchDebounceDelay);
            _currentFilter.SearchTerm = text;
            NeedsRefresh = true;
        }

        private static void ClearSearch()
        {
            // Setting the text fires OnSearchTextChanged, which also hides the clear button and
            // starts a debounce. The filter is also cleared right away so the view does not wait
            // for it.
            if (_searchInputField != null) _searchInputField.text = "";
            _currentFilter.SearchTerm = "";
            NeedsRefresh = true;
        }

        // --- filter buttons ---------------------------------------------
        //
        // Craftable and missing-materials are mutually exclusive in one place so the UI state
        // and the filter state cannot disagree.
        private static void CreateFilterButtons(Hud hud)
        {
            _filterButtonRow = new GameObject("EnhancedMenuFilterButtons");
            _filterButtonRow.SetActive(false);      // configured before Awake runs
            _filterButtonRow.transform.SetParent(hud.m_pieceSelectionWindow.transform, false);

            // Above the viewport, like the search bar - see FilterStripOffset.
            var rowRect = _filterButtonRow.AddComponent<RectTransform>();
            AnchorAboveViewport(hud, rowRect, FilterStripOffset(), FilterStripHeight);

            var layout = _filterButtonRow.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 6f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            // Buttons stretch across the row, with each one's LayoutElement deciding its share.
            layout.childForceExpandWidth = true;    // full width so the buttons spread under the search bar
            layout.childForceExpandHeight = true;

            var allCategories = AAABuildMenuPlugin.SearchAllCategories.Value.IsOn();
            if (allCategories)
                _allButton = CreateFilterButton(hud, Localization.instance.Localize("$aaabuildmenu_filter_all"),
                    Localization.instance.Localize("$aaabuildmenu_filter_all_tip"), FilterType.All);

            _canCraftButton = CreateFilterButton(hud, Localization.instance.Localize("$aaabuildmenu_filter_cancraft"),
                Localization.instance.Localize("$aaabuildmenu_filter_cancraft_tip") +
                (allCategories ? Localization.instance.Localize("$aaabuildmenu_filter_allcategories_suffix") : ""), FilterType.CanCraft);
            _missingMaterialsButton = CreateFilterButton(hud, Localization.instance.Localize("$aaabuildmenu_filter_missing"),
                Localization.instance.Localize("$aaabuildmenu_filter_missing_tip"), FilterType.MissingMaterials);
            _favoritesButton = CreateFilterButton(hud, Localization.instance.Localize("$aaabuildmenu_filter_favorites"),
                Localization.instance.Localize("$aaabuildmenu_filter_favorites_tip"), FilterType.Favorites);

            if (AAABuildMenuPlugin.EnableRecentFilter.Value.IsOn())
                _recentButton = CreateFilterButton(hud, Localization.instance.Localize("$aaabuildmenu_filter_recent"),
                    Localization.instance.Localize("$aaabuildmenu_filter_recent_tip"), FilterType.Recent);

            CreateSortButton(hud);
            CreateMaterialsButton(hud);
            CreateResetButton(hud);

            _filterButtonRow.SetActive(true);
            AAABuildMenuPlugin.AAABuildMenuLogger.LogInfo("Filter buttons created");
        }

        private static void CreateResetButton(Hud hud)
        {
            var buttonGo = new GameObject("ResetButton");
            buttonGo.transform.SetParent(_filterButtonRow.transform, false);

            var layoutElement = buttonGo.AddComponent<LayoutElement>();
            layoutElement.minWidth = 56f;
            layoutElement.flexibleWidth = 1f;

            var image = buttonGo.AddComponent<Image>();
            var button = buttonGo.AddComponent<Button>();
            StyleVanillaButton(button, image);

            TMP_Text label = CreateText(buttonGo.transform, "Text", GetUiFont(hud), 12f,
                new Color(1f, 0.8f, 0.8f), TextAlignmentOptions.Center, stretch: true);
            label.text = Localization.instance.Localize("$aaabuildmenu_reset");
            AddTooltip(buttonGo, Localization.instance.Localize("$aaabuildmenu_reset_tip"), hud);
            AttachClickSfx(buttonGo);

            button.onClick.AddListener(ResetAllFilters);
        }

        // --- sort --------------------------------------------------------
        // Cycles through the sort modes in declaration order.
        private static void CreateSortButton(Hud hud)
        {
            _sortButton = new GameObject("SortButton");
            _sortButton.transform.SetParent(_filterButtonRow.transform, false);

            var layoutElement = _sortButton.AddComponent<LayoutElement>();
            layoutElement.minWidth = 70f;
            layoutElement.flexibleWidth = 1f;

            var image = _sortButton.AddComponent<Image>();
            var button = _sortButton.AddComponent<Button>();
            StyleVanillaButton(button, image);

            _sortButtonText = CreateText(_sortButton.transform, "Text", GetUiFont(hud), 12f,
                Color.white, TextAlignmentOptions.Center, stretch: true);
            UpdateSortButtonLabel();
            AddTooltip(_sortButton, Localization.instance.Localize("$aaabuildmenu_sort_tip"), hud);
            AttachClickSfx(_sortButton);

            button.onClick.AddListener(CycleSortMode);
        }

        private static void CycleSortMode()
        {
            var values = (AAABuildMenuPlugin.PieceSortMode[])Enum.GetValues(typeof(AAABuildMenuPlugin.PieceSortMode));
            // Wraps around: after the last mode comes the first, in declaration order.
            int next = (Array.IndexOf(values, AAABuildMenuPlugin.DefaultSortMode.Value) + 1) % values.Length;
            // Writing the setting also fires its SettingChanged handler, which updates the label
            // and flags a refresh. The two calls below repeat that.
            AAABuildMenuPlugin.DefaultSortMode.Value = values[next];
            UpdateSortButtonLabel();
            NeedsRefresh = true;
        }

        private static void UpdateSortButtonLabel()
        {
            if (_sortButtonText != null)
                _sortButtonText.text = Localization.instance.Localize("$aaabuildmenu_sort_label") + " " +
                    Localization.instance.Localize("$aaabuildmenu_sort_" + AAABuildMenuPlugin.DefaultSortMode.Value.ToString().ToLowerInvariant());
        }

        // --- materials dropdown ----------------------------------------
        private static void CreateMaterialsButton(Hud hud)
        {
            _materialsButton = new GameObject("MaterialsButton");
            _materialsButton.transform.SetParent(_filterButtonRow.transform, false);

            var layoutElement = _materialsButton.AddComponent<LayoutElement>();
            layoutElement.minWidth = 80f;
            layoutElement.flexibleWidth = 1f;

            var image = _materialsButton.AddComponent<Image>();
            var button = _materialsButton.AddComponent<Button>();
            StyleVanillaButton(button, image);

            TMP_Text label = CreateText(_materialsButton.transform, "Text", GetUiFont(hud), 12f, Color.white,
                TextAlignmentOptions.Center, stretch: true);
            label.text = Localization.instance.Localize("$aaabuildmenu_materials");
            AddTooltip(_materialsButton, Localization.instance.Localize("$aaabuildmenu_materials_tip"), hud);
            AttachClickSfx(_materialsButton);

            button.onClick.AddListener(() => ToggleMaterialsDropdown(hud));
        }

        private static void ToggleMaterialsDropdown(Hud hud)
        {
            // A second click closes the open dropdown. The dropdown is kept for reuse, not
            // destroyed.
            if (_materialsDropdown != null && _materialsDropdown.activeSelf)
            {
                _materialsDropdown.SetActive(false);
                return;
            }

            BuildMaterialsDropdown(hud);
            if (_materialsDropdown != null)
            {
                // The search field is cleared on open, which also repopulates the list. The
                // explicit call below covers the case where the text was already empty.
                if (_materialsSearchField != null) _materialsSearchField.text = "";
                PopulateMaterialsDropdown(hud);
                PositionMaterialsDropdown(hud);
                _materialsDropdown.SetActive(true);
                // Drawn last so it sits above the grid and strips.
                _materialsDropdown.transform.SetAsLastSibling();
            }
        }

        private static void PositionMaterialsDropdown(Hud hud)
        {
            if (_materialsDropdown == null || _materialsButton == null) return;

            var windowRect = (RectTransform)hud.m_pieceSelectionWindow.transform;
            var buttonRect = (RectTransform)_materialsButton.transform;
            var dropdownRect = (RectTransform)_materialsDropdown.transform;

            // The materials button's position comes from the layout group, so a layout pass is
            // forced before its corners are read.
            Canvas.ForceUpdateCanvases();

            var windowCorners = new Vector3[4];
            var buttonCorners = new Vector3[4];
            windowRect.GetWorldCorners(windowCorners);
            buttonRect.GetWorldCorners(buttonCorners);

            Vector3 localTopLeft = windowRect.InverseTransformPoint(windowCorners[1]);
            Vector3 buttonLocal = windowRect.InverseTransformPoint(buttonCorners[0]);

            // Placed 2 px below the button's bottom-left corner, measured from the window's
            // top-left, since the dropdown is anchored and pivoted top-left.
            dropdownRect.anchoredPosition = new Vector2(
                buttonLocal.x - localTopLeft.x,
                buttonLocal.y - localTopLeft.y - 2f);
        }

        private static void BuildMaterialsDropdown(Hud hud)
        {
            // Built once. Later opens reuse the same objects.
            if (_materialsDropdown != null) return;

            TMP_FontAsset font = GetUiFont(hud);

            _materialsDropdown = new GameObject("MaterialsDropdown");
            _materialsDropdown.SetActive(false);    // configured before Awake runs
            _materialsDropdown.transform.SetParent(hud.m_pieceSelectionWindow.transform, false);

            var rect = _materialsDropdown.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(240f, 340f);

            var bg = _materialsDropdown.AddComponent<Image>();
            StyleButtonImage(bg);
            bg.color = new Color(0.06f, 0.06f, 0.06f, 0.98f);

            BuildMaterialsSearchField(font);

            // The list fills below the search field, inside a masked viewport with its own scrollbar.
            float filterRowHeight = MatDropdownPad + MatSearchHeight + MatDropdownPad;

            var listScroll = _materialsDropdown.AddComponent<ScrollRect>();
            listScroll.horizontal = false;
            listScroll.vertical = true;
            listScroll.movementType = ScrollRect.MovementType.Clamped;
            listScroll.scrollSensitivity = 100f;

            var viewport = new GameObject("Viewport");
            viewport.transform.SetParent(_materialsDropdown.transform, false);
            var viewportRect = viewport.AddComponent<RectTransform>();
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            viewportRect.offsetMin = new Vector2(MatDropdownPad, MatDropdownPad);
            // The right edge leaves room for the 9 px scrollbar plus 2 px of space.
            viewportRect.offsetMax = new Vector2(-(MatDropdownPad + MatScrollbarWidth + 2f), -filterRowHeight);
            viewport.AddComponent<RectMask2D>();

            var viewportImage = viewport.AddComponent<Image>();
            // Transparent, but lets wheel and drag events land on the empty part of the list.
            viewportImage.color = new Color(0f, 0f, 0f, 0f);

            var content = new GameObject("Content");
            content.transform.SetParent(viewport.transform, false);
            _materialsListContent = content.AddComponent<RectTransform>();
            _materialsListContent.anchorMin = new Vector2(0f, 1f);
            _materialsListContent.anchorMax = new Vector2(1f, 1f);
            _materialsListContent.pivot = new Vector2(0.5f, 1f);
            _materialsListContent.anchoredPosition = Vector2.zero;
            _materialsListContent.sizeDelta = Vector2.zero;

            var contentLayout = content.AddComponent<VerticalLayoutGroup>();
            contentLayout.spacing = 2f;
            contentLayout.padding = new RectOffset(2, 2, 2, 2);
            contentLayout.childAlignment = TextAnchor.UpperLeft;
            contentLayout.childControlWidth = true;
            contentLayout.childControlHeight = true;
            contentLayout.childForceExpandWidth = true;
            contentLayout.childForceExpandHeight = false;

            var fitter = content.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // The content grows to the height of its entries, which gives the ScrollRect something
            // to scroll.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            listScroll.viewport = viewportRect;
            listScroll.content = _materialsListContent;

            // Styled to match the piece-menu scrollbar.
            var scrollbar = new GameObject("Scrollbar");
            scrollbar.transform.SetParent(_materialsDropdown.transform, false);
            var scrollbarRect = scrollbar.AddComponent<RectTransform>();
            scrollbarRect.anchorMin = new Vector2(1f, 0f);
            scrollbarRect.anchorMax = new Vector2(1f, 1f);
            scrollbarRect.pivot = new Vector2(1f, 0.5f);
            scrollbarRect.offsetMin = new Vector2(-(MatDropdownPad + MatScrollbarWidth), MatDropdownPad);
            scrollbarRect.offsetMax = new Vector2(-MatDropdownPad, -filterRowHeight);

            var trackImg = scrollbar.AddComponent<Image>();
            StyleButtonImage(trackImg);
            trackImg.color = new Color(0.191f, 0.078f, 0.078f, 1f);

            var handleGo = new GameObject("Handle");
            handleGo.transform.SetParent(scrollbar.transform, false);
            var handleRt = handleGo.AddComponent<RectTransform>();
            handleRt.anchorMin = Vector2.zero;
            handleRt.anchorMax = Vector2.one;
            handleRt.sizeDelta = Vector2.zero;
            var handleImg = handleGo.AddComponent<Image>();
            StyleButtonImage(handleImg);
            handleImg.color = new Color(0.8529f, 0.725f, 0.5331f, 1f);

            var sb = scrollbar.AddComponent<Scrollbar>();
            sb.handleRect = handleRt;
            sb.direction = Scrollbar.Direction.BottomToTop;
            sb.targetGraphic = handleImg;
            DisableNavigationAndSelection(sb);

            listScroll.verticalScrollbar = sb;
            listScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }

        /// <summary>
        /// Search field at the top of the dropdown, so a long material list can be
        /// narrowed by substring. Filters the rebuilt list in place.
        /// </summary>
        private static void BuildMaterialsSearchField(TMP_FontAsset font)
        {
            var go = new GameObject("MatSearch");
            go.transform.SetParent(_materialsDropdown.transform, false);
            var rect = go.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.offsetMin = new Vector2(MatDropdownPad, -(MatDropdownPad + MatSearchHeight));
            rect.offsetMax = new Vector2(-MatDropdownPad, -MatDropdownPad);

            var bg = go.AddComponent<Image>();
            StyleButtonImage(bg);
            bg.color = new Color(0f, 0f, 0f, 0.5f);

            _materialsSearchField = go.AddComponent<TMP_InputField>();

            var taGo = new GameObject("TextArea");
            taGo.transform.SetParent(go.transform, false);
            var taRect = taGo.AddComponent<RectTransform>();
            taRect.anchorMin = Vector2.zero;
            taRect.anchorMax = Vector2.one;
            taRect.offsetMin = new Vector2(6f, 0f);
            taRect.offsetMax = new Vector2(-6f, 0f);
            taGo.AddComponent<RectMask2D>();

            TMP_Text placeholder = CreateText(taGo.transform, "Placeholder", font, 13f,
                new Color(0.7f, 0.7f, 0.7f, 0.6f), TextAlignmentOptions.MidlineLeft, stretch: true);
            placeholder.text = Localization.instance.Localize("$aaabuildmenu_materials_filter_placeholder");
            TMP_Text inputText = CreateText(taGo.transform, "Text", font, 13f, Color.white,
                TextAlignmentOptions.MidlineLeft, stretch: true);

            _materialsSearchField.textViewport = taRect;
            _materialsSearchField.textComponent = inputText;
            _materialsSearchField.placeholder = placeholder;
            _materialsSearchField.fontAsset = font;
            _materialsSearchField.pointSize = 13f;
            _materialsSearchField.lineType = TMP_InputField.LineType.SingleLine;
            // Reads _hud, not a captured HUD, because this handler outlives the call that built
            // the field.
            _materialsSearchField.onValueChanged.AddListener(_ => PopulateMaterialsDropdown(_hud));

            DisableNavigationAndSelection(_materialsSearchField);
        }

        private static void PopulateMaterialsDropdown(Hud hud)
        {
            if (_materialsListContent == null) return;

            // Rebuilt from scratch on every change. Walking backwards keeps the remaining indices
            // valid as children go.
            for (int i = _materialsListContent.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_materialsListContent.GetChild(i).gameObject);

            string query = _materialsSearchField != null ? _materialsSearchField.text.Trim() : "";
            bool filtering = !string.IsNullOrEmpty(query);

            // The clear entry always comes first and carries a null token, meaning clear the
            // selection.
            AddMaterialEntry(hud, Localization.instance.Localize("$aaabuildmenu_materials_clear"), null);

            // Frequency-ranked chips sit above the full alphabetical list while no search is
            // active. Hidden during a search so matches stay contiguous.
            if (!filtering && AAABuildMenuPlugin.ShowMaterialChips.Value.IsOn())
            {
                // The chip count is clamped to 1 to 30.
                var chips = ComputeTopMaterials(Mathf.Clamp(AAABuildMenuPlugin.MaterialChipCount.Value, 1, 30));
                if (chips.Count > 0)
                {
                    AddSectionHeader(hud, Localization.instance.Localize("$aaabuildmenu_section_common"));
                    foreach (var kv in chips) AddMaterialEntry(hud, kv.Key, kv.Value);
                    AddSectionHeader(hud, Localization.instance.Localize("$aaabuildmenu_section_all"));
                }
            }

            foreach (var kv in GetAllMaterials())
            {
                // Matches any part of the localized name, ignoring case.
                if (filtering && kv.Key.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) continue;
                AddMaterialEntry(hud, kv.Key, kv.Value);
            }
        }

        /// <summary>A non-interactive bold label used as a section divider.</summary>
        private static void AddSectionHeader(Hud hud, string label)
        {
            TMP_Text header = CreateText(_materialsListContent, "Header", GetUiFont(hud), 11f,
                new Color(1f, 0.86f, 0.4f, 0.9f), TextAlignmentOptions.Left);
            header.text = label;
            header.fontStyle = FontStyles.Bold;
            header.margin = new Vector4(4f, 0f, 4f, 0f);
            header.raycastTarget = false;
            header.gameObject.AddComponent<LayoutElement>().minHeight = 16f;
        }

        private static void AddMaterialEntry(Hud hud, string display, string token)
        {
            var entryGo = new GameObject("mat");
            entryGo.transform.SetParent(_materialsListContent, false);

            var layoutElement = entryGo.AddComponent<LayoutElement>();
            layoutElement.minHeight = 22f;

            // A chip and its entry in the full list share one token, so they light up together.
            bool selected = token != null && _selectedMaterials.Contains(token);
            var image = entryGo.AddComponent<Image>();
            StyleButtonImage(image);
            image.color = selected ? ActiveFilterColor : new Color(0.2f, 0.2f, 0.2f, 0.9f);

            var button = entryGo.AddComponent<Button>();
            button.targetGraphic = image;
            DisableNavigationAndSelection(button);

            TMP_Text label = CreateText(entryGo.transform, "Text", GetUiFont(hud), 12f, Color.white,
                TextAlignmentOptions.Left, stretch: true);
            label.text = display;
            label.margin = new Vector4(6f, 0f, 6f, 0f);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            AttachClickSfx(entryGo);

            button.onClick.AddListener(() =>
            {
                if (token == null)
                    _selectedMaterials.Clear();
                else if (!_selectedMaterials.Add(token))
                    _selectedMaterials.Remove(token);

                NeedsRefresh = true;
                // Rebuilt so the highlight follows the new selection. This also destroys the
                // button being clicked, which is why the listener works only from captured values.
                PopulateMaterialsDropdown(hud);
            });
        }

        private static List<KeyValuePair<string, string>> GetAllMaterials()
        {
            var materialMap = new Dictionary<string, string>();

            foreach (var categoryList in _categoryMasters.Values)
            {
                foreach (var piece in categoryList)
                {
                    if (piece?.m_resources == null) continue;

                    foreach (var requirement in piece.m_resources)
                    {
                        if (requirement?.m_resItem == null) continue;

                        var localized = Localization.instance.Localize(requirement.m_resItem.m_itemData.m_shared.m_name);
                        var token = global::Utils.GetPrefabName(requirement.m_resItem.gameObject).ToLowerInvariant();
                        // Keyed by localized name, so two items with the same display name
                        // collapse to one entry, keeping the last token seen.
                        if (!string.IsNullOrEmpty(localized))
                            materialMap[localized] = token;
                    }
                }
            }

            // Sorted by display name, ignoring case, to match what the player reads.
            return materialMap.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static FilterButton CreateFilterButton(Hud hud, string label, string tooltip, FilterType filterType)
        {
            var buttonGo = new GameObject($"Filter_{filterType}");
            buttonGo.transform.SetParent(_filterButtonRow.transform, false);

            var layoutElement = buttonGo.AddComponent<LayoutElement>();
            layoutElement.flexibleWidth = 1f;

            var image = buttonGo.AddComponent<Image>();
            var button = buttonGo.AddComponent<Button>();
            StyleVanillaButton(button, image);

            TMP_Text buttonText = CreateText(buttonGo.transform, "Text", GetUiFont(hud), 13f, Color.white,
                TextAlignmentOptions.Center, stretch: true);
            buttonText.text = label;
            AddTooltip(buttonGo, tooltip, hud);
            AttachClickSfx(buttonGo);

            var filterButton = new FilterButton
            {
                GameObject = buttonGo,
                Button = button,
                Background = image,
                Text = buttonText,
                FilterType = filterType,
                IsActive = false
            };

            button.onClick.AddListener(() => OnFilterButtonClicked(filterButton));
            return filterButton;
        }

        private static void OnFilterButtonClicked(FilterButton filterButton)
        {
            // The button's state flips first and then drives the filter flag, so the two stay in
            // step.
            filterButton.IsActive = !filterButton.IsActive;
            filterButton.Background.color = filterButton.IsActive ? ActiveFilterColor : InactiveFilterColor;

            switch (filterButton.FilterType)
            {
                case FilterType.CanCraft:
                    _currentFilter.ShowOnlyCraftable = filterButton.IsActive;
                    if (filterButton.IsActive)
                        DeactivateButton(_missingMaterialsButton, () => _currentFilter.ShowMissingMaterials = false);
                    break;
                case FilterType.MissingMaterials:
                    _currentFilter.ShowMissingMaterials = filterButton.IsActive;
                    if (filterButton.IsActive)
                        DeactivateButton(_canCraftButton, () => _currentFilter.ShowOnlyCraftable = false);
                    break;
                case FilterType.Favorites:
                    _currentFilter.ShowFavoritesOnly = filterButton.IsActive;
                    break;
                case FilterType.Recent:
                    _currentFilter.ShowRecentOnly = filterButton.IsActive;
                    break;
                case FilterType.All:
                    _currentFilter.ShowAll = filterButton.IsActive;
                    break;
            }

            NeedsRefresh = true;
            AAABuildMenuPlugin.AAABuildMenuLogger.LogDebug($"Filter {filterButton.FilterType} toggled to {filterButton.IsActive}");
        }

        private static void DeactivateButton(FilterButton button, Action clearState)
        {
            // The filter state is cleared even when the other button does not exist, so the flag
            // cannot get stuck on.
            clearState();
            if (button == null) return;
            button.IsActive = false;
            button.Background.color = InactiveFilterColor;
        }

        // --- favorite / pin indicators ---------------------------------

        private static readonly Color InactiveButtonColor = Color.white;
        private static readonly Color ActiveButtonColor = new Color(1f, 0.78f, 0.36f, 1f);
        private static readonly Color InactiveFilterColor = InactiveButtonColor;
        private static readonly Color ActiveFilterColor = ActiveButtonColor;
        private static readonly Color GripColor = new Color(0.565f, 0.792f, 0.976f, 0.85f);

        public static void UpdateFavoriteStars(Hud hud, List<Piece> pieces)
        {
            if (hud?.m_pieceIcons == null || pieces == null) return;

            for (int i = 0; i < hud.m_pieceIcons.Count; i++)
            {
                Hud.PieceIconData iconData = hud.m_pieceIcons[i];
                if (iconData?.m_go == null) continue;

                // Surplus pool icons get a null piece, which hides both the border and the glyph.
                Piece piece = i < pieces.Count ? pieces[i] : null;
                bool isFavorite = piece != null && BuildMenuDataManager.IsFavorite(PrefabName(piece));
                bool isPinned = piece != null && AAABuildMenuPlugin.EnablePinning.Value.IsOn() &&
                    BuildMenuDataManager.IsPinned(PrefabName(piece));

                bool isHovered = piece != null && Hud.instance != null && Hud.instance.m_hoveredPiece == piece;

                // One border shows favourite and pinned status; both at once blend the colours.
                GameObject border = GetOrCreateStatusBorder(iconData, hud);
                bool wantsBorder = isFavorite || isPinned;
                if (border != null)
                {
                    if (border.activeSelf != wantsBorder) border.SetActive(wantsBorder);
                    if (wantsBorder && border.TryGetComponent<Image>(out var borderImage))
                    {
                        // A piece that is both favourite and pinned gets a 50/50 blend of the two
                        // border colours.
                        borderImage.color = (isFavorite && isPinned)
                            ? Color.Lerp(AAABuildMenuPlugin.FavoriteBorderColor.Value,
                                AAABuildMenuPlugin.PinnedBorderColor.Value, 0.5f)
                            : isPinned
                                ? AAABuildMenuPlugin.PinnedBorderColor.Value
                                : AAABuildMenuPlugin.FavoriteBorderColor.Value;
                    }
                }

                // The star glyph appears only on the hovered icon.
                bool wantsGlyph = piece != null && isHovered &&
                    AAABuildMenuPlugin.ShowFavoriteStar.Value.IsOn();
                if (!_favoriteStars.TryGetValue(iconData.m_go, out var star) || star == null)
                {
                    // The star is created only the first time it is needed, so unhovered icons
                    // never get one.
                    if (!wantsGlyph) continue;
                    star = CreateFavoriteStar(iconData.m_go, hud);
                    _favoriteStars[iconData.m_go] = star;
                }

                if (star.activeSelf != wantsGlyph) star.SetActive(wantsGlyph);
                if (wantsGlyph)
                {
                    var graphic = star.GetComponent<Graphic>();
                    if (graphic != null)
                        graphic.color = isFavorite
                            ? new Color(1f, 0.84f, 0f, 1f)
                            : new Color(1f, 1f, 1f, 0.4f);
                }
            }
        }

        /// <summary>One outline shared by favourite and pin status.</summary>
        private static GameObject GetOrCreateStatusBorder(Hud.PieceIconData iconData, Hud hud)
        {
            if (_favoriteBorders.TryGetValue(iconData.m_go, out var existing) && existing != null) return existing;

            // A reference check against null, so the sprite is built once and reused by every
            // border.
            if ((object)_favoriteBorderSprite == null)
                _favoriteBorderSprite = ProceduralSprites.Border(64, 6);

            var go = new GameObject("StatusBorder");
            go.SetActive(false);

            go.transform.SetParent(iconData.m_go.transform, false);
            var rect = go.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            var image = go.AddComponent<Image>();
            image.sprite = _favoriteBorderSprite;
            image.type = Image.Type.Sliced;
            image.color = AAABuildMenuPlugin.FavoriteBorderColor.Value;
            image.raycastTarget = false;

            _favoriteBorders[iconData.m_go] = go;
            return go;
        }
        /// <summary>
        /// Creates a clickable star badge in the icon's top-right corner.
        /// </summary>
        private static GameObject CreateFavoriteStar(GameObject pieceIcon, Hud hud)
        {
            // A new star sprite is built for every icon that gets a star; these are not cached.
            Sprite sprite = ProceduralSprites.Star(64, 5, 0.45f);

            var iconGo = new GameObject("FavoriteStar");
            iconGo.SetActive(false);

            iconGo.transform.SetParent(pieceIcon.transform, false);
            var rect = iconGo.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(1f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(-2f, -2f);
            rect.sizeDelta = new Vector2(16f, 16f);

            Graphic graphic = MakeBadgeGraphic(iconGo, sprite, hud, "*", 22f,
                new Color(1f, 0.84f, 0f, 1f));

            // The coloured star needs a dark backing on a pale icon.
            var shadow = iconGo.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.8f);
            shadow.effectDistance = new Vector2(1f, -1f);

            var button = iconGo.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.targetGraphic = graphic;
            DisableNavigationAndSelection(button);
            button.onClick.AddListener(() => ToggleFavoriteForIcon(pieceIcon));
            AddTooltip(iconGo, Localization.instance.Localize("$aaabuildmenu_favorite"), hud);
            AttachClickSfx(iconGo);

            return iconGo;
        }

        /// <summary>Sprite badge, or a TMP glyph fallback when no sprite was found.</summary>
        private static Graphic MakeBadgeGraphic(
            GameObject host,
            Sprite sprite,
            Hud hud,
            string glyph,
            float glyphSize,
            Color color)
        {
            // Without a sprite, a TMP glyph stands in, in the same colour.
            if (sprite != null)
            {
                var img = host.AddComponent<Image>();
                img.sprite = sprite;
                img.preserveAspect = true;
                img.color = color;
                img.raycastTarget = true;
                return img;
            }

            var text = host.AddComponent<TextMeshProUGUI>();
            text.font = GetUiFont(hud);
            text.text = glyph;
            text.fontSize = glyphSize;
            text.color = color;
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = true;
            return text;
        }

        /// <summary>
        /// Maps a widget back to the piece currently shown in it via the flat index.
        /// </summary>
        private static Piece PieceForIcon(GameObject iconGo)
        {
            var hud = Hud.instance;
            var local = Player.m_localPlayer;
            if (hud?.m_pieceIcons == null || local == null) return null;

            var pieces = local.GetBuildPieces();
            if (pieces == null) return null;

            for (int i = 0; i < hud.m_pieceIcons.Count; i++)
            {
                // Maps the widget back to a piece by its pool index, so it is only correct while
                // the pool order matches the current list.
                if (hud.m_pieceIcons[i]?.m_go == iconGo)
                    return i < pieces.Count ? pieces[i] : null;
            }
            return null;
        }

        private static void ToggleFavoriteForIcon(GameObject iconGo)
        {
            try
            {
                var target = PieceForIcon(iconGo);
                if (target == null) return;

                BuildMenuDataManager.ToggleFavorite(global::Utils.GetPrefabName(target.gameObject));
                // Plays the native select sound as feedback.
                Hud.instance.m_selectItemEffect?.Create(Hud.instance.transform.position, Quaternion.identity, null, 1f, -1);
                NeedsRefresh = true;
            }
            catch (Exception ex)
            {
                AAABuildMenuPlugin.AAABuildMenuLogger.LogError($"Error toggling favorite: {ex.Message}");
            }
        }

        private static void TogglePinForIcon(GameObject iconGo)
        {
            try
            {
                // A pin click is ignored while pinning is switched off.
                if (AAABuildMenuPlugin.EnablePinning.Value == AAABuildMenuPlugin.Toggle.Off) return;

                var target = PieceForIcon(iconGo);
                if (target == null) return;

                // Does not set NeedsRefresh, so the badge updates on the next refresh from
                // elsewhere.
                BuildMenuDataManager.TogglePinned(global::Utils.GetPrefabName(target.gameObject));
                Hud.instance.m_selectItemEffect?.Create(Hud.instance.transform.position, Quaternion.identity, null, 1f, -1);
            }
            catch (Exception ex)
            {
                AAABuildMenuPlugin.AAABuildMenuLogger.LogError($"Error toggling pin: {ex.Message}");
            }
        }

        // --- focus + quick toggles -------------------------------------

        /// <summary>Focus the search input.</summary>
        public static void FocusSearch()
        {
            if (_searchInputField == null) return;
            _searchInputField.Select();
            _searchInputField.ActivateInputField();
        }

        /// <summary>True while the search box or the materials search box owns keyboard focus.
        /// Hosts consult this to leave the focused field's keystrokes alone, so a key typed into
        /// search never also fires a build quick-action.</summary>
        public static bool IsSearchFocused() =>
            (_searchInputField != null && _searchInputField.isFocused) ||
            (_materialsSearchField != null && _materialsSearchField.isFocused);

        /// <returns>True if the quick-toggle modifiers were held over the clicked tile and a
        /// favourite/pin was toggled.</returns>
        internal static bool TryQuickToggle(Hud hud, UIInputHandler ih)
        {
            // Pin takes precedence when both modifiers are held.
            bool pinning = AAABuildMenuPlugin.EnablePinning.Value.IsOn()
                && AAABuildMenuPlugin.QuickPinModifier.Value.IsKeyHeld();
            bool favoriting = AAABuildMenuPlugin.QuickFavoriteModifier.Value.IsKeyHeld();
            if (!pinning && !favoriting) return false;

            Vector2Int gridPos = GetSelectedGridAll(hud, ih);
            // Returns false for a click off the grid, so the native click handling still runs.
            if (gridPos.x < 0 || Player.m_localPlayer == null) return false;

            // The piece is looked up through the player's own grid lookup, which has to agree with
            // the current column count.
            Piece piece = Player.m_localPlayer.GetPiece(gridPos);
            if (piece == null) return false;

            string prefab = global::Utils.GetPrefabName(piece.gameObject);
            if (pinning) BuildMenuDataManager.TogglePinned(prefab);
            else BuildMenuDataManager.ToggleFavorite(prefab);

            hud.m_selectItemEffect?.Create(hud.transform.position, Quaternion.identity, null, 1f, -1);
            NeedsRefresh = true;
            return true;
        }

        // --- pin indicator overlay -------------------------------------
        // A pinned recipe badge. Created once per icon and kept even when dormant so
        // a shown/hidden toggle is an activeSelf flip, not a destroy+instantiate round trip.

        public static void UpdatePinIndicators(Hud hud, List<Piece> pieces)
        {
            if (hud?.m_pieceIcons == null || pieces == null) return;

            bool visible = AAABuildMenuPlugin.ShowPinIndicator.Value.IsOn() &&
                           AAABuildMenuPlugin.EnablePinning.Value.IsOn();

            for (int i = 0; i < hud.m_pieceIcons.Count; i++)
            {
                Hud.PieceIconData iconData = hud.m_pieceIcons[i];
                if (iconData?.m_go == null) continue;

                Piece piece = i < pieces.Count ? pieces[i] : null;
                bool pinned = visible && piece != null && BuildMenuDataManager.IsPinned(PrefabName(piece));
                bool hovered = visible && piece != null && Hud.instance != null && Hud.instance.m_hoveredPiece == piece;

                // The badge also shows on hover, dimmed to 30% alpha, as a hint that the icon can
                // be pinned.
                bool wantBadge = pinned || hovered;

                if (!_pinIndicators.TryGetValue(iconData.m_go, out var indicator) || indicator == null)
                {
                    if (!wantBadge) continue;
                    indicator = CreatePinIndicator(iconData.m_go, hud);
                    _pinIndicators[iconData.m_go] = indicator;
                }

                if (indicator.activeSelf != wantBadge) indicator.SetActive(wantBadge);
                if (wantBadge)
                {
                    var graphic = indicator.GetComponent<Graphic>();
                    if (graphic != null)
                    {
                        Color c = AAABuildMenuPlugin.PinIndicatorColor.Value;
                        // A hover-only badge keeps the configured colour but at 30% opacity.
                        if (!pinned) c = new Color(c.r, c.g, c.b, 0.3f);
                        graphic.color = c;
                    }
                }
            }
        }

        private static GameObject CreatePinIndicator(GameObject pieceIcon, Hud hud)
        {
            // The candidate names are tried in order, and the result is cached under the first
            // one.
            Sprite sprite = FindSprite("mapicon_pin", "pin", "Pin", "favorite");

            var go = new GameObject("PinIndicator");
            go.SetActive(false);    // configured before Awake/OnEnable run
            go.transform.SetParent(pieceIcon.transform, false);

            var rect = go.AddComponent<RectTransform>();
            rect.sizeDelta = new Vector2(20f, 20f);

            Graphic graphic = MakeBadgeGraphic(go, sprite, hud,
                AAABuildMenuPlugin.PinIndicatorSymbol.Value,
                AAABuildMenuPlugin.PinIndicatorSize.Value,
                AAABuildMenuPlugin.PinIndicatorColor.Value);

            // The badge carries its own dark backing so it stays legible on the icon art.
            var shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.8f);
            shadow.effectDistance = new Vector2(1f, -1f);

            var button = go.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.targetGraphic = graphic;
            DisableNavigationAndSelection(button);
            button.onClick.AddListener(() => TogglePinForIcon(pieceIcon));
            AddTooltip(go, Localization.instance.Localize("$aaabuildmenu_pin_recipe"), hud);
            AttachClickSfx(go);

            StylePinIndicator(go);
            // Stays hidden until UpdatePinIndicators decides whether to show it.
            go.SetActive(false);    // default hidden
            return go;
        }

        /// <summary>
        /// Applies the current color, symbol, size and corner to an existing pin
        /// indicator without rebuilding it.
        /// </summary>
        private static void StylePinIndicator(GameObject indicator)
        {
            if (indicator == null) return;

            if (indicator.TryGetComponent<TMP_Text>(out var text))
            {
                text.text = AAABuildMenuPlugin.PinIndicatorSymbol.Value;
                text.color = AAABuildMenuPlugin.PinIndicatorColor.Value;
                text.fontSize = AAABuildMenuPlugin.PinIndicatorSize.Value;
            }
            else if (indicator.TryGetComponent<Image>(out var image))
            {
                image.color = AAABuildMenuPlugin.PinIndicatorColor.Value;
            }

            ApplyCorner((RectTransform)indicator.transform, AAABuildMenuPlugin.PinIndicatorCorner.Value);
        }

        private static void ApplyCorner(RectTransform rect, AAABuildMenuPlugin.IndicatorCorner corner)
        {
            Vector2 anchor;
            Vector2 offset;
            switch (corner)
            {
                case AAABuildMenuPlugin.IndicatorCorner.TopRight:
                    anchor = new Vector2(1f, 1f); offset = new Vector2(-2f, -2f);
                    break;
                case AAABuildMenuPlugin.IndicatorCorner.BottomLeft:
                    anchor = new Vector2(0f, 0f); offset = new Vector2(2f, 2f);
                    break;
                case AAABuildMenuPlugin.IndicatorCorner.BottomRight:
                    anchor = new Vector2(1f, 0f); offset = new Vector2(-2f, 2f);
                    break;
                default:
                    // Any other value falls back to top-left, 2 px in from the corner.
                    anchor = new Vector2(0f, 1f); offset = new Vector2(2f, -2f);
                    break;
            }
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = anchor;
            rect.anchoredPosition = offset;
        }

        private static void RestyleAllPinIndicators()
        {
            foreach (var indicator in _pinIndicators.Values)
                StylePinIndicator(indicator);
        }

        /// <summary>
        /// Subscribes once per process. The guard sits on the subscription itself, so
        /// enhanced-UI rebuilds never reattach and <see cref="RestyleAllPinIndicators"/> does
        /// not run repeatedly after each save.
        /// </summary>
        private static void HookPinIndicatorConfig()
        {
            void OnChanged(object sender, EventArgs e) => RestyleAllPinIndicators();
            // The guard runs before subscribing, so any repeat call adds nothing.
            if (_pinConfigHooked) return;
            AAABuildMenuPlugin.PinIndicatorSymbol.SettingChanged += OnChanged;
            AAABuildMenuPlugin.PinIndicatorColor.SettingChanged += OnChanged;
            AAABuildMenuPlugin.PinIndicatorSize.SettingChanged += OnChanged;
            AAABuildMenuPlugin.PinIndicatorCorner.SettingChanged += OnChanged;
            _pinConfigHooked = true;
        }


        /// <summary>
        /// The <paramref name="n"/> most-used material types across all categories,
        /// ranked by how many distinct recipes use them. Shown as quick chips above the
        /// full alphabetical list.
        /// </summary>
        private static List<KeyValuePair<string, string>> ComputeTopMaterials(int n)
        {
            var counts = new Dictionary<string, int>();
            var display = new Dictionary<string, string>();
            foreach (var list in _categoryMasters.Values)
                foreach (var piece in list)
                {
                    if (piece?.m_resources == null) continue;
                    // Each material counts once per recipe, so a piece that lists wood twice still
                    // adds 1.
                    var seen = new HashSet<string>();
                    foreach (var req in piece.m_resources)
                    {
                        if (req?.m_resItem == null) continue;
                        var token = global::Utils.GetPrefabName(req.m_resItem.gameObject).ToLowerInvariant();
                        if (!seen.Add(token)) continue;   // once per piece
                        counts[token] = counts.TryGetValue(token, out int c) ? c + 1 : 1;
                        if (!display.ContainsKey(token))
                            display[token] = Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name);
                    }
                }

            // Ties in count are broken by display name, so the chip order stays stable between
            // opens.
            return counts.OrderByDescending(kv => kv.Value)
                .ThenBy(kv => display[kv.Key], StringComparer.OrdinalIgnoreCase)
                .Take(n)
                .Select(kv => new KeyValuePair<string, string>(display[kv.Key], kv.Key))
                .ToList();
        }

        // --- reset ------------------------------------------------------

        /// <summary>Clears the search term, the filter toggles and the selected materials.</summary>
        private static void ClearFilterState()
        {
            _currentFilter.SearchTerm = "";
            _currentFilter.ShowOnlyCraftable = false;
            _currentFilter.ShowMissingMaterials = false;
            _currentFilter.ShowFavoritesOnly = false;
            _currentFilter.ShowRecentOnly = false;
            _currentFilter.ShowAll = false;
            _selectedMaterials.Clear();
        }

        private static void ResetAllFilters()
        {
            ClearFilterState();

            // Setting the text triggers a debounce that writes the same empty term again, which
            // does no harm.
            if (_searchInputField != null) _searchInputField.text = "";

            foreach (var button in new[] { _allButton, _canCraftButton, _missingMaterialsButton, _favoritesButton, _recentButton })
            {
                if (button == null) continue;
                button.IsActive = false;
                button.Background.color = InactiveFilterColor;
            }

            // Writing the setting also fires its change handler.
            AAABuildMenuPlugin.DefaultSortMode.Value = AAABuildMenuPlugin.PieceSortMode.Vanilla;
            UpdateSortButtonLabel();

            NeedsRefresh = true;
        }

        // --- match count ------------------------------------------------

        private static Hud _hud = null;
        // --- window-sized handles --------------------------------------

        private static RectTransform _resizeHandle = null;
        private static RectTransform _moveHandle = null;

        private static void CreateMatchCountLabel(Hud hud)
        {
            _matchCountText = CreateText(hud.m_pieceSelectionWindow.transform, "EnhancedMenuMatchCount",
                GetUiFont(hud), 12f, new Color(0.8f, 0.8f, 0.8f), TextAlignmentOptions.Right);
            _matchCountText.text = "";
            AnchorAboveViewport(hud, _matchCountText.rectTransform, CountStripOffset(), CountStripHeight);
        }

        /// <summary>Shows "X piece(s)" when no filter is active, "X match(es)" otherwise.</summary>
        private static void UpdateMatchCount(int count)
        {
            if (_matchCountText == null) return;
            // Counts are worded as pieces while unfiltered, and as one or many matches while
            // filtered.
            string key = !HasActiveFilter()
                ? "$aaabuildmenu_count_pieces"
                : count == 1 ? "$aaabuildmenu_count_match_one" : "$aaabuildmenu_count_match_many";
            // The localized string must contain a {0} placeholder for the count.
            _matchCountText.text = string.Format(Localization.instance.Localize(key), count);
        }

        private static bool SearchEnabled => AAABuildMenuPlugin.EnableSearch.Value.IsOn();
        private static bool FiltersEnabled => AAABuildMenuPlugin.EnableFilters.Value.IsOn();
        private static bool CountEnabled => AAABuildMenuPlugin.ShowMatchCount.Value.IsOn();

        /// <summary>How far the filter buttons sit above the piece-grid viewport.</summary>
        private static float FilterStripOffset() => 0f;
        private static float SearchStripOffset() => FilterStripOffset() + (FiltersEnabled ? FilterStripHeight + StripGap : 0f);
        private static float CountStripOffset() => SearchStripOffset() + (SearchEnabled ? SearchStripHeight + StripGap : 0f);
        private static float TotalHeaderHeight()
        {
            float total = 0f;
            if (SearchEnabled) total += SearchStripHeight + StripGap;
            if (FiltersEnabled) total += FilterStripHeight + StripGap;
            if (CountEnabled) total += CountStripHeight + StripGap;
            return total;
        }

        /// <summary>Our header strips sit above the viewport. Their height is reclaimed from the
        /// top of the piece-list mask, keeping the strips inside the original window.</summary>
        private static void ReserveHeaderSpace(Hud hud)
        {
            RectTransform mask = hud.m_pieceListMask;
            if (mask == null) return;

            // The scrollbar gutter is added once; the header reservation is undone by a rebuild
            // before it is applied again, so it cannot accumulate.
            if (!_origMaskCaptured)
            {
                // The gutter is added only the first time, before the original is saved, so a
                // rebuild restoring the original keeps it.
                mask.offsetMax += new Vector2(ScrollbarGutter, 0f);
                _origMaskOffsetMax = mask.offsetMax;
                _origMaskCaptured = true;
            }
            if (_maskAdjusted) return;

            float shrink = TotalHeaderHeight();
            // With every strip turned off, nothing is reserved and the mask keeps its full height.
            if (shrink <= 0f) return;
            // The shrink is taken from the saved original, not the current offset, so repeating
            // this cannot compound. Search, filters and count give 32 + 28 + 20 = 80 px.
            mask.offsetMax = new Vector2(mask.offsetMax.x, _origMaskOffsetMax.y - shrink);
            _maskAdjusted = true;
        }

        private static void AnchorAboveViewport(Hud hud, RectTransform rect, float topOffset, float height)
        {
            // The strips are children of the build-menu window, so the mask's top edge is
            // read in that window's frame.
            var windowRect = (RectTransform)hud.m_pieceSelectionWindow.transform;
            RectTransform maskRect = hud.m_pieceListMask;

            var corners = new Vector3[4];
            maskRect.GetWorldCorners(corners);   // bottom-left, top-left, top-right, bottom-right
            Vector3 viewportTop = windowRect.InverseTransformPoint(corners[1]);

            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0f);
            // Match the viewport width so the strips fill the piece menu horizontally.
            rect.sizeDelta = new Vector2(maskRect.rect.width, height);
            // The strip's bottom edge sits at the mask's top plus its stack offset and a 2 px gap.
            rect.anchoredPosition = new Vector2(0f, viewportTop.y + topOffset + StripGap);
        }

        /// <summary>Re-anchors the strips after a resize, so the window's size change
        /// cannot open a gap between a strip and the viewport.</summary>
        public static void Relayout()
        {
            if (_hud == null) return;
            Canvas.ForceUpdateCanvases();
            if (_searchBarObject != null)
                AnchorAboveViewport(_hud, (RectTransform)_searchBarObject.transform, SearchStripOffset(), SearchStripHeight);
            if (_filterButtonRow != null)
                AnchorAboveViewport(_hud, (RectTransform)_filterButtonRow.transform, FilterStripOffset(), FilterStripHeight);
            if (_matchCountText != null) AnchorAboveViewport(_hud, _matchCountText.rectTransform, CountStripOffset(), CountStripHeight);
        }

        // --- window resizer --------------------------------------------

        /// <summary>Limits the size offset relative to the vanilla window.</summary>
        private static Vector2 ClampWindowOffset(Vector2 o)
        {
            // The size offset from the vanilla window stays within -300..900 in x and -150..600 in
            // y.
            return new Vector2(Mathf.Clamp(o.x, -300f, 900f), Mathf.Clamp(o.y, -150f, 600f));
        }

        private static void ApplyWindowTransform(RectTransform win)
        {
            // With resize turned off, the saved size is ignored but the move offset still applies.
            Vector2 off = AAABuildMenuPlugin.EnableResize.Value.IsOn()
                ? ClampWindowOffset(AAABuildMenuPlugin.WindowSizeOffset.Value) : Vector2.zero;
            win.sizeDelta = _origWindowSize + off;
            // The size grows about the window's centre, so half of it is shifted to keep the
            // top-left corner still. A +100 x +60 offset moves the centre by (+50, -30).
            win.anchoredPosition = _origWindowPos +
                new Vector2(off.x * 0.5f, -off.y * 0.5f)
                + AAABuildMenuPlugin.WindowPosOffset.Value;
            ClampWindowToScreen(win);
        }

        /// <summary>Reset size and position to the vanilla window.</summary>
        public static void ResetWindowTransform()
        {
            AAABuildMenuPlugin.WindowSizeOffset.Value = Vector2.zero;
            AAABuildMenuPlugin.WindowPosOffset.Value = Vector2.zero;
            if (_hud == null) return;
            ApplyWindowTransform((RectTransform)_hud.m_pieceSelectionWindow.transform);
            Relayout();
            Columns = ComputeColumns(_hud);
        }

        public static void EnsureWindowOnScreen()
        {
            if (_hud == null) return;
            ClampWindowToScreen((RectTransform)_hud.m_pieceSelectionWindow.transform);
            Relayout();
            Columns = ComputeColumns(_hud);
        }

        /// <summary>
        /// Keeps the window inside the usable canvas area. Where it would overflow, the size
        /// offset gives ground first - clamping position alone just translates the whole
        /// window off-screen. Everything is persisted back, so a display change shrinks the
        /// window to fit and the next launch starts correct instead of drifting.
        /// </summary>
        private static void ClampWindowToScreen(RectTransform win)
        {
            // An inactive window has no valid layout rect, so it is not clamped.
            if (!win.gameObject.activeInHierarchy) return;
            var canvas = win.GetComponentInParent<Canvas>();
            if (canvas == null) return;
            var root = (RectTransform)canvas.rootCanvas.transform;
            var area = root.rect;
            Canvas.ForceUpdateCanvases();   // sizeDelta/anchors applied this frame need a layout pass

            // Size first. The measured rect already folds resizing in, so back out what sizeDelta
            // contributes beyond the vanilla window before re-applying the corrected offset.
            var size = win.rect.size;
            var dims = win.sizeDelta - _origWindowSize;
            bool shrank = false;
            // Shrinks each axis to the canvas size less 16 px of slack. A 1200 wide window on a
            // 1100 wide canvas loses 116 px.
            if (size.x > area.width - 16f) { dims.x -= size.x - (area.width - 16f); shrank = true; }
            if (size.y > area.height - 16f) { dims.y -= size.y - (area.height - 16f); shrank = true; }
            if (shrank)
            {
                // The corrected offset is clamped to the same range as a drag and saved, so the
                // next launch starts at the fitted size.
                dims = ClampWindowOffset(dims);
                AAABuildMenuPlugin.WindowSizeOffset.Value = dims;
                win.sizeDelta = _origWindowSize + dims;
                win.anchoredPosition = _origWindowPos + new Vector2(dims.x * 0.5f, -dims.y * 0.5f)
                    + AAABuildMenuPlugin.WindowPosOffset.Value;
                Canvas.ForceUpdateCanvases();
            }

            // Then position, measured in the root canvas's own space so this agrees with the
            // anchored coordinates exactly.
            var corners = new Vector3[4];
            win.GetWorldCorners(corners);
            var bl = root.InverseTransformPoint(corners[0]);
            var tr = root.InverseTransformPoint(corners[2]);

            const float Margin = 8f;
            float dx = 0f, dy = 0f;
            // When the window fits, the two checks per axis cannot both fire, so the shift is
            // one-sided and leaves 8 px of margin.
            if (bl.x < area.xMin + Margin) dx += (area.xMin + Margin) - bl.x;
            if (tr.x > area.xMax - Margin) dx -= tr.x - (area.xMax - Margin);
            if (bl.y < area.yMin + Margin) dy += (area.yMin + Margin) - bl.y;
            if (tr.y > area.yMax - Margin) dy -= tr.y - (area.yMax - Margin);

            if (dx != 0f || dy != 0f)
                win.anchoredPosition += new Vector2(dx, dy);

            if (shrank || dx != 0f || dy != 0f)
            {
                // The saved move offset excludes the centring shift, which ApplyWindowTransform
                // adds back from the size.
                var sizeOffset = win.sizeDelta - _origWindowSize;
                AAABuildMenuPlugin.WindowPosOffset.Value = win.anchoredPosition - _origWindowPos
                    - new Vector2(sizeOffset.x * 0.5f, -sizeOffset.y * 0.5f);
            }
        }

        /// <summary>
        /// Sizes the cached vanilla window to match the current size offset, which is
        /// what lets the viewport and grid grow. Called from InitializeUI.
        /// </summary>
        private static void ApplySavedWindowTransform(Hud hud)
        {
            var win = (RectTransform)hud.m_pieceSelectionWindow.transform;
            if (!_origWinCaptured)
            {
                // The vanilla size and position are captured once, before any offset is applied,
                // and every later offset is measured from them.
                _origWindowSize = win.sizeDelta;
                _origWindowPos = win.anchoredPosition;
                _origWinCaptured = true;
            }
            ApplyWindowTransform(win);
        }

        /// <summary>Grip drag, edge-aligned. The offset is capped by ClampWindowOffset;
        /// Relayout and Columns re-derive everything downstream from it.</summary>
        public static void OnResizeDrag(Vector2 scaledDelta)
        {
            if (_hud == null) return;
            var win = (RectTransform)_hud.m_pieceSelectionWindow.transform;
            // Screen delta to size delta: x as-is, y inverted so dragging down grows the window.
            // Anchored to the vanilla size, not the current rect.
            var prev = win.sizeDelta - _origWindowSize;
            AAABuildMenuPlugin.WindowSizeOffset.Value = ClampWindowOffset(
                prev + new Vector2(scaledDelta.x, -scaledDelta.y));
            ApplyWindowTransform(win);
            Relayout();
            Columns = ComputeColumns(_hud);
        }

        /// <summary>
        /// Grip drag in scaled-canvas delta space. Screen y is up and anchoredPosition
        /// is up, so both axes are applied directly.
        /// </summary>
        public static void OnMoveDrag(Vector2 scaledDelta)
        {
            if (_hud == null) return;
            var win = (RectTransform)_hud.m_pieceSelectionWindow.transform;
            AAABuildMenuPlugin.WindowPosOffset.Value += scaledDelta;
            ApplyWindowTransform(win);
            Relayout();
        }

        private static void CreateResizeHandle(Hud hud)
        {
            _resizeHandle = CreateGrip(hud, "AAABuildMenuResizeHandle",
                new Vector2(1f, 0f), new Vector2(-6f, 6f),
                Localization.instance.Localize("$aaabuildmenu_drag_resize"), "◢");
            _resizeHandle.gameObject.AddComponent<BuildMenuResizeHandle>();
        }

        private static void CreateMoveHandle(Hud hud)
        {
            _moveHandle = CreateGrip(hud, "AAABuildMenuMoveHandle",
                new Vector2(0f, 0f), new Vector2(6f, 6f),
                Localization.instance.Localize("$aaabuildmenu_drag_move"), "≡");
            _moveHandle.gameObject.AddComponent<BuildMenuMoveHandle>();
        }

        private static RectTransform CreateGrip(Hud hud, string name,
            Vector2 corner, Vector2 offset, string tooltip, string glyph)
        {
            var go = new GameObject(name);
            go.transform.SetParent(hud.m_pieceSelectionWindow.transform, false);

            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = corner;
            rt.anchorMax = corner;
            rt.pivot = corner;
            rt.anchoredPosition = offset;
            // The grips are 34 px squares.
            rt.sizeDelta = new Vector2(34f, 34f);

            var img = go.AddComponent<Image>();
            img.sprite = ProceduralSprites.RoundedRect(64, 14);
            img.type = Image.Type.Sliced;
            img.color = GripColor;
            go.AddComponent<Shadow>().effectDistance = new Vector2(2f, -2f);

            TMP_Text text = CreateText(go.transform, "Icon", GetUiFont(hud), 22f, Color.white,
                TextAlignmentOptions.Center, stretch: true);
            text.text = glyph;
            text.raycastTarget = false;

            var group = go.AddComponent<CanvasGroup>();
            // Fully transparent yet still clickable, so the grips are invisible but usable; the
            // tooltip still reveals them.
            group.alpha = 0f;
            group.blocksRaycasts = true;
            group.interactable = true;

            AddTooltip(go, tooltip, hud);
            return rt;
        }

        /// <summary>
        /// Final clamp on drag release, so the window ends up fully on screen.
        /// </summary>
        public static void OnGripDragEnd()
        {
            if (_hud == null) return;
            ClampWindowToScreen((RectTransform)_hud.m_pieceSelectionWindow.transform);
        }

        // --- styling ----------------------------------------------------
        private static Sprite _buttonSprite = null;

        /// <summary>Samples the vanilla piece-category tab once and caches its backing
        /// sprite for reuse on custom UI elements. Must run early in
        /// <see cref="InitializeUI"/> before any styling call.</summary>
        private static void CacheVanillaButtonSprite(Hud hud)
        {
            if (_buttonSprite != null) return;
            if (hud.m_pieceCategoryTabs != null && hud.m_pieceCategoryTabs.Length > 0 &&
                hud.m_pieceCategoryTabs[0] != null)
            {
                var tabImage = hud.m_pieceCategoryTabs[0].GetComponent<Image>();
                if (tabImage != null) _buttonSprite = tabImage.sprite;
            }
        }

        private static void StyleButtonImage(Image img)
        {
            if (img == null || _buttonSprite == null) return;
            img.sprite = _buttonSprite;
            // Sliced so the tab art's corners keep their size when the image is stretched.
            img.type = Image.Type.Sliced;   // tab sprites are nine-sliced
        }

        internal static Sprite GetButtonSprite() => _buttonSprite;

        // Our buttons read as a flat slab until they carry the same button art and Selectable
        // transition as native controls. The first loaded button whose sprite name contains
        // 'button' supplies the sprite and transition, cached once and replayed onto every
        // mod-owned button.
        private static Sprite _vanillaButtonSprite = null;
        private static SpriteState _vanillaButtonSpriteState = default;
        private static ColorBlock _vanillaButtonColors = default;
        private static bool _vanillaButtonUsesSpriteSwap = false;
        private static bool _vanillaButtonResolved = false;
        private static bool _hasVanillaButton = false;

        private static void CloneVanillaButtonStyle()
        {
            if (_vanillaButtonResolved) return;
            // Marked resolved before the search, so a failed search is not repeated. Buttons
            // loaded later are never considered.
            _vanillaButtonResolved = true;

            foreach (var button in Resources.FindObjectsOfTypeAll<Button>())
            {
                var img = button.targetGraphic as Image ?? button.GetComponent<Image>();
                if (img?.sprite == null) continue;
                if (img.sprite.name.IndexOf("button", StringComparison.OrdinalIgnoreCase) < 0) continue;

                _vanillaButtonSprite = img.sprite;
                _vanillaButtonSpriteState = button.spriteState;
                _vanillaButtonColors = button.colors;
                // Sprite swap is copied only when the source has a highlight sprite; otherwise the
                // colour tint is used.
                _vanillaButtonUsesSpriteSwap = button.transition == Selectable.Transition.SpriteSwap &&
                    button.spriteState.highlightedSprite != null;
                _hasVanillaButton = true;
                break;
            }
        }

        /// <summary>Applies the vanilla button sprite, its nine-slice type, and the vanilla
        /// sprite-swap or ColorTint transition, so the button highlights/presses like a
        /// native one instead of staying a flat slab. Falls back to the tab sprite when no
        /// vanilla 'button' sprite could be found.</summary>
        private static void StyleVanillaButton(Button btn, Image img)
        {
            DisableNavigationAndSelection(btn);
            if (!_hasVanillaButton)
            {
                StyleButtonImage(img);
                return;
            }

            img.sprite = _vanillaButtonSprite;
            img.type = Image.Type.Sliced;
            // Starts with the same white that InactiveFilterColor uses, so filter toggling reads
            // consistently.
            img.color = InactiveButtonColor;
            btn.targetGraphic = img;

            if (_vanillaButtonUsesSpriteSwap)
            {
                btn.transition = Selectable.Transition.SpriteSwap;
                btn.spriteState = _vanillaButtonSpriteState;
            }
            else
            {
                btn.transition = Selectable.Transition.ColorTint;
                btn.colors = _vanillaButtonColors;
            }
        }

        /// <summary>Stops a clicked control from remaining focused and then stealing every
        /// keyboard key as Unity UI submit/cancel input while the build menu is open.</summary>
        private static void DisableNavigationAndSelection(Selectable selectable)
        {
            if (selectable == null) return;
            selectable.navigation = new Navigation { mode = Navigation.Mode.None };
            // A deselect listener is added to every button passed here, so StyleVanillaButton plus
            // explicit calls can add it more than once, which is harmless.
            if (selectable is Button button) button.onClick.AddListener(DeselectCurrent);
        }

        private static void DeselectCurrent()
        {
            if (EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(null);
        }

        /// <summary>
        /// Candidate sprite names probed in order; the first exact (case-insensitive) name
        /// match wins. Results are cached by the first candidate.
        /// </summary>
        internal static Sprite FindSprite(params string[] candidates)
        {
            if (candidates == null || candidates.Length == 0) return null;

            var cacheKey = candidates[0];
            // A miss is cached as null, so a sprite loaded later under that name is never found.
            if (_spriteCache.TryGetValue(cacheKey, out var cached)) return cached;

            // The sprite list is taken once and reused, so sprites loaded after the first lookup
            // are missed.
            _allSprites ??= Resources.FindObjectsOfTypeAll<Sprite>();

            Sprite found = null;
            foreach (var name in candidates)
            {
                foreach (var sprite in _allSprites)
                {
                    if (sprite != null && string.Equals(sprite.name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        found = sprite;
                        break;
                    }
                }
                if (found != null) break;
            }

            _spriteCache[cacheKey] = found;
            return found;
        }

        private static readonly Dictionary<string, Sprite> _spriteCache = new Dictionary<string, Sprite>();
        private static Sprite[] _allSprites = null;

        // --- menu button SFX -------------------------------------------
        // Borrows the click sound prefab from the first loaded vanilla ButtonSfx.

        private static GameObject _clickSfxPrefab = null;
        private static bool _sfxResolved = false;

        internal static void AttachClickSfx(GameObject go)
        {
            if (!_sfxResolved)
            {
                _sfxResolved = true;
                foreach (var sfx in Resources.FindObjectsOfTypeAll<ButtonSfx>())
                {
                    if (sfx != null && sfx.m_sfxPrefab != null) { _clickSfxPrefab = sfx.m_sfxPrefab; break; }
                }
            }
            if (_clickSfxPrefab == null || go == null) return;
            // Skips objects that already have a ButtonSfx, so a sound never plays twice.
            if (go.GetComponent<ButtonSfx>() != null) return;
            go.AddComponent<ButtonSfx>().m_sfxPrefab = _clickSfxPrefab;
        }
    }
}
