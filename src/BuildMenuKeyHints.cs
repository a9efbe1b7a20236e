/*
 * Maintains an extra row of key hints above the vanilla build hints. Refresh is the entry point
 * and takes the current KeyHints instance. It drops cached references when that instance changes,
 * hides the row when the ShowKeyHints setting is off, lazily clones any missing rows through
 * EnsureRows, and then shows or hides each row according to its feature setting. Keycap text comes
 * from the configured shortcuts and is rewritten whenever one of them changes. Labels are
 * rewritten from their tokens whenever the language changes. Both of these handlers are subscribed
 * only once, because the _configHooked flag is never reset.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AAABuildMenu
{
    /// <summary>
    /// Second row of keyboard hints above the build hotbar, one per feature that needs discovering:
    /// favorite, pin (hold) and search. Cloned from the vanilla hint rows so it looks native.
    /// </summary>
    public static class BuildMenuKeyHints
    {
        /// <summary>
        /// Parent of all three rows, so hiding it hides every row at once; it also decides where
        /// the rows sit on screen.
        /// </summary>
        private static GameObject _rowHolder;
        private static GameObject _favoriteRow;
        private static GameObject _pinRow;
        private static GameObject _searchRow;

        private const string FavoriteToken = "$aaabuildmenu_hint_favorite";
        private const string PinToken = "$aaabuildmenu_hint_pin";
        private const string SearchToken = "$aaabuildmenu_hint_search";

        /// <summary>
        /// Keycap text objects that ApplyKeyText fills from the configured shortcuts; the label
        /// fields below hold the localized descriptions.
        /// </summary>
        private static TMP_Text _favoriteKey;
        private static TMP_Text _pinKey;
        private static TMP_Text _searchKey;
        private static TMP_Text _favoriteLabel;
        private static TMP_Text _pinLabel;
        private static TMP_Text _searchLabel;
        /// <summary>
        /// This flag stays true when the owner changes, so the handlers fire for the lifetime of
        /// the process. They act on whatever the fields point to at that moment, and they skip any
        /// field that is null.
        /// </summary>
        private static bool _configHooked;
        private static KeyHints _owner;

        public static void Refresh(KeyHints kh)
        {
            // Without a build hint object there is nothing to attach to, so the cached state and
            // the owner stay untouched.
            if (kh == null || kh.m_buildHints == null)
                return;

            // Per-instance UI: a game restart replaces the KeyHints object
            // and their children live and die with it.
            if (_owner != kh)
            {
                _rowHolder = null;
                _favoriteRow = null;
                _pinRow = null;
                _searchRow = null;
                _favoriteKey = null;
                _pinKey = null;
                _searchKey = null;
                _favoriteLabel = null;
                _pinLabel = null;
                _searchLabel = null;
                _owner = kh;
            }

            // Only the holder is hidden here; the rows themselves are kept, so turning the setting
            // back on does not need to clone them again.
            if (AAABuildMenuPlugin.ShowKeyHints.Value.IsOff())
            {
                SetActive(_rowHolder, false);
                return;
            }

            // EnsureRows creates only the pieces that are still null. After the first successful
            // call it mostly rewrites the keycap text.
            EnsureRows(kh);

            SetActive(_favoriteRow, true); // quick-favorite is always available
            SetActive(_pinRow, AAABuildMenuPlugin.EnablePinning.Value.IsOn());
            SetActive(_searchRow, AAABuildMenuPlugin.EnableSearch.Value.IsOn());

            Transform group = GetKeyboardGroup(kh);
            // The holder follows the vanilla keyboard hint group, so it is hidden whenever that
            // group or one of its parents is inactive, or when piece selection is not visible.
            bool showing = group != null && group.gameObject.activeInHierarchy;
            SetActive(_rowHolder, Hud.IsPieceSelectionVisible() && showing);
        }

        private static Transform GetKeyboardGroup(KeyHints kh)
        {
            // If there is no UIInputHint or no keyboard hint object, this returns null. EnsureRows
            // then creates nothing, and Refresh hides the holder.
            UIInputHint hint = kh.m_buildHints.GetComponent<UIInputHint>();
            GameObject keys = hint != null ? hint.m_mouseKeyboardHint : null;
            return keys != null ? keys.transform : null;
        }

        private static void EnsureRows(KeyHints kh)
        {
            Transform keyboardGroup = GetKeyboardGroup(kh);
            // Both a keyboard group and a usable hint item are required; if either is missing,
            // this call creates no rows.
            Transform template = keyboardGroup != null ? FindHintItemTemplate(keyboardGroup) : null;
            if (keyboardGroup == null || template == null)
                return;

            if (_rowHolder == null)
                _rowHolder = CreateRowHolder(kh, (RectTransform)keyboardGroup);

            Transform container = _rowHolder.transform;
            // Click rows are cloned from the vanilla "Copy" item, or from the generic template
            // when there is none. The mouse button text is read from the "Place" keycap, with
            // "Mouse-1" as the fallback.
            Transform clickTemplate = keyboardGroup.Find("Copy") ?? template;
            string mouseLeft = GetKeycapText(keyboardGroup.Find("Place")) ?? "Mouse-1";

            if (_favoriteRow == null)
                _favoriteRow = CreateClickRow(clickTemplate, container, "AAABuildMenu_FavoriteHint",
                    FavoriteToken, mouseLeft, out _favoriteKey, out _favoriteLabel);
            if (_pinRow == null)
                _pinRow = CreateClickRow(clickTemplate, container, "AAABuildMenu_PinHint",
                    PinToken, mouseLeft, out _pinKey, out _pinLabel);
            if (_searchRow == null)
                _searchRow = CreateSingleKeyRow(template, container, "AAABuildMenu_SearchHint",
                    SearchToken, out _searchKey, out _searchLabel);

            // Keycap text is rewritten on every successful call, so newly cloned rows show the
            // current shortcuts straight away.
            ApplyKeyText();
            HookConfigOnce();
        }

        private static void ApplyKeyText()
        {
            if (_favoriteKey != null)
                _favoriteKey.text = Format(AAABuildMenuPlugin.QuickFavoriteModifier.Value);
            if (_pinKey != null)
                _pinKey.text = Format(AAABuildMenuPlugin.QuickPinModifier.Value);
            if (_searchKey != null)
                _searchKey.text = Format(AAABuildMenuPlugin.FocusSearchKey.Value);
        }

        private static void OnLanguageChanged()
        {
            if (_favoriteLabel != null)
                _favoriteLabel.text = Localization.instance.Localize(FavoriteToken);
            if (_pinLabel != null)
                _pinLabel.text = Localization.instance.Localize(PinToken);
            if (_searchLabel != null)
                _searchLabel.text = Localization.instance.Localize(SearchToken);
        }

        private static void HookConfigOnce()
        {
            // Each call builds a new delegate, but the guard below means one is subscribed only on
            // the first call.
            void Apply(object sender, System.EventArgs args) => ApplyKeyText();

            if (_configHooked)
                return;
            // The flag is set before subscribing, so re-entry cannot add the handlers a second
            // time.
            _configHooked = true;
            AAABuildMenuPlugin.QuickFavoriteModifier.SettingChanged += Apply;
            AAABuildMenuPlugin.QuickPinModifier.SettingChanged += Apply;
            AAABuildMenuPlugin.FocusSearchKey.SettingChanged += Apply;
            Localization.OnLanguageChange += OnLanguageChanged;
        }

        // The holder sits one row above the vanilla keyboard hint row and copies its layout.
        private static GameObject CreateRowHolder(KeyHints kh, RectTransform vanillaRow)
        {
            GameObject holder = new("AAABuildMenu_HintRow");
            holder.transform.SetParent(kh.m_buildHints.transform, false);

            RectTransform rt = holder.AddComponent<RectTransform>();
            rt.anchorMin = vanillaRow.anchorMin;
            rt.anchorMax = vanillaRow.anchorMax;
            rt.pivot = vanillaRow.pivot;
            rt.sizeDelta = vanillaRow.sizeDelta;
            // The row's height is read before the offset is computed. A height of 1 or less means
            // layout has not run yet.
            float rowHeight = vanillaRow.rect.height;
            if (rowHeight <= 1f)
                rowHeight = 34f; // fallback while the vanilla row has no laid-out height yet
            // The holder is raised by the row height plus 6. For example, a row 34 high places the
            // holder 40 units above the vanilla row, and the fallback height gives the same 40.
            rt.anchoredPosition = vanillaRow.anchoredPosition + new Vector2(0f, rowHeight + 6f);

            // The layout settings are copied so that the cloned items space and align like the
            // vanilla row.
            HorizontalLayoutGroup src = vanillaRow.GetComponent<HorizontalLayoutGroup>();
            HorizontalLayoutGroup hlg = holder.AddComponent<HorizontalLayoutGroup>();
            if (src != null)
            {
                hlg.spacing = src.spacing;
                hlg.padding = src.padding;
                hlg.childAlignment = src.childAlignment;
                hlg.childControlWidth = src.childControlWidth;
                hlg.childControlHeight = src.childControlHeight;
                hlg.childForceExpandWidth = src.childForceExpandWidth;
                hlg.childForceExpandHeight = src.childForceExpandHeight;
            }
            else
            {
                hlg.childAlignment = TextAnchor.MiddleCenter;
                hlg.childForceExpandWidth = false;
            }
            return holder;
        }

        private static GameObject CreateClickRow(Transform template, Transform container, string name,
            string labelToken, string mouseLeft, out TMP_Text modifierKey, out TMP_Text label)
        {
            // Each clone is appended last, so the rows appear in creation order: favorite, pin,
            // then search.
            GameObject row = Object.Instantiate(template.gameObject, container);
            row.name = name;
            row.transform.SetAsLastSibling();

            List<TMP_Text> keycaps = CollectKeycaps(row.transform);
            // The first keycap shows the modifier shortcut and the second shows the mouse button.
            // A template with only one keycap gets no mouse text. For example, a configured Ctrl
            // with a Mouse-1 button yields the keycaps "Ctrl" and "Mouse-1".
            modifierKey = keycaps.Count > 0 ? keycaps[0] : null;
            if (keycaps.Count >= 2)
                keycaps[1].text = mouseLeft;

            label = SetLabel(row.transform, labelToken);
            // Rows start hidden; Refresh decides whether each one is shown.
            row.SetActive(false);
            return row;
        }

        private static GameObject CreateSingleKeyRow(Transform template, Transform container, string name,
            string labelToken, out TMP_Text key, out TMP_Text label)
        {
            GameObject row = Object.Instantiate(template.gameObject, container);
            row.name = name;
            row.transform.SetAsLastSibling();

            // The search row uses the single keycap at the fixed path; if that path is missing,
            // the key stays null and ApplyKeyText skips it.
            Transform keycap = row.transform.Find("key_bkg/Key");
            key = keycap != null ? keycap.GetComponent<TMP_Text>() : null;
            label = SetLabel(row.transform, labelToken);
            row.SetActive(false);
            return row;
        }

        private static TMP_Text SetLabel(Transform row, string labelToken)
        {
            Transform labelTransform = row.Find("Text");
            TMP_Text text = labelTransform != null ? labelTransform.GetComponent<TMP_Text>() : null;
            if (text == null)
                return null;

            // The cloned Localize component is removed so that the label text is set only here and
            // in OnLanguageChanged, from labelToken.
            Localize localize = text.GetComponent<Localize>();
            if (localize != null)
                Object.Destroy(localize);
            text.text = Localization.instance.Localize(labelToken);
            // Wrapping is disabled and overflow allowed, so a long translated label stays on one
            // line rather than being squeezed into the template's width.
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            return text;
        }

        private static List<TMP_Text> CollectKeycaps(Transform row)
        {
            List<TMP_Text> keys = new();
            for (int i = 0; i < row.childCount; i++)
            {
                Transform child = row.GetChild(i);
                // Only children whose names start with key_bkg count, and they are collected in
                // sibling order. That order is what CreateClickRow relies on when it treats index
                // 0 as the modifier.
                if (!child.name.StartsWith("key_bkg"))
                    continue;
                Transform key = child.Find("Key");
                TMP_Text text = key != null ? key.GetComponent<TMP_Text>() : null;
                if (text != null)
                    keys.Add(text);
            }
            return keys;
        }

        private static string GetKeycapText(Transform item)
        {
            if (item == null)
                return null;
            Transform key = item.Find("key_bkg/Key");
            TMP_Text text = key != null ? key.GetComponent<TMP_Text>() : null;
            return text != null ? text.text : null;
        }

        // First vanilla hint item with a "key_bkg/Key" keycap plus a "Text" label.
        // Our own clones are skipped by their name prefix.
        private static Transform FindHintItemTemplate(Transform keyboardGroup)
        {
            for (int i = 0; i < keyboardGroup.childCount; i++)
            {
                Transform child = keyboardGroup.GetChild(i);
                if (child.name.StartsWith("AAABuildMenu_"))
                    continue;
                if (child.Find("key_bkg/Key") != null && child.Find("Text") != null)
                    return child;
            }
            return null;
        }

        private static void SetActive(GameObject go, bool active)
        {
            // Calling SetActive only when the state actually differs avoids redundant activation
            // work on every Refresh.
            if (go != null && go.activeSelf != active)
                go.SetActive(active);
        }

        private static string Format(KeyboardShortcut shortcut)
        {
            // An unbound shortcut yields an empty keycap, even if modifiers are set.
            if (shortcut.MainKey == KeyCode.None)
                return "";
            // Modifiers come first, followed by the main key. For example, LeftControl plus F
            // becomes "Ctrl+F".
            List<string> parts = shortcut.Modifiers.Select(Pretty).ToList();
            parts.Add(Pretty(shortcut.MainKey));
            return string.Join("+", parts);
        }

        private static string Pretty(KeyCode key)
        {
            // Left and right variants collapse to one name; any other key uses its KeyCode name,
            // so a key such as Tab shows as "Tab".
            switch (key)
            {
                case KeyCode.RightShift:
                case KeyCode.LeftShift:
                    return "Shift";
                case KeyCode.RightControl:
                case KeyCode.LeftControl:
                    return "Ctrl";
                case KeyCode.RightAlt:
                case KeyCode.LeftAlt:
                    return "Alt";
                default:
                    return key.ToString();
            }
        }
    }
}
