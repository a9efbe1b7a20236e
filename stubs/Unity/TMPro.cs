// Stand-in for Unity's TextMeshPro (TMPro): a plain replacement for its text component, font asset and
// input field, with the members the mod and the game stand-in use. Text is stored, never drawn. The
// input field takes focus from Select/ActivateInputField or a click, keeps it until something else is
// selected or it is hidden, and takes typed characters (Input.inputString) while focused.
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum TextAlignmentOptions
    {
        Left = 0x1, Center = 0x2, Right = 0x4,
        Top = 0x100, Middle = 0x200, Bottom = 0x400,
        MidlineLeft = Left | Middle
    }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public enum TextWrappingModes { NoWrap, Normal }

    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Left | TextAlignmentOptions.Top;
        public FontStyles fontStyle { get; set; }
        public Vector4 margin { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable, IPointerClickHandler, IDeselectHandler
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }

        private string _text = "";
        private bool _focused;

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public OnChangeEvent onValueChanged { get; } = new();
        public bool isFocused => _focused && isActiveAndEnabled;

        /// <summary>Kept to characterLimit; a change is shown in textComponent and raises onValueChanged.</summary>
        public string text
        {
            get => _text;
            set
            {
                value ??= "";
                if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
                if (value == _text) return;
                _text = value;
                if (textComponent != null) textComponent.text = value;
                onValueChanged.Invoke(value);
            }
        }

        public void ActivateInputField() => _focused = true;

        public void OnPointerClick(PointerEventData eventData)
        {
            Select();
            ActivateInputField();
        }

        public void OnDeselect(BaseEventData eventData) => _focused = false;

        // Typed characters reach the field only while it has focus; a backspace removes one.
        private void Update()
        {
            if (!isFocused) return;
            foreach (char c in Input.inputString)
                text = c == '\b' ? (_text.Length > 0 ? _text.Substring(0, _text.Length - 1) : "") : _text + c;
        }
    }
}
