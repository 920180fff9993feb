// Stand-in for Unity's uGUI (UnityEngine.UI): selectables, buttons, toggles, sliders, dropdowns,
// input fields and the graphics that carry text and sprites. Nothing is drawn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class CanvasRenderer
    {
        /// <summary>Nothing fades in the stand-in, so every graphic is fully opaque.</summary>
        public float GetAlpha()
        {
            return 1f;
        }
    }

    public class Graphic : UIBehaviour
    {
        private readonly CanvasRenderer _canvasRenderer = new CanvasRenderer();

        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);

        public CanvasRenderer canvasRenderer
        {
            get { return _canvasRenderer; }
        }
    }

    public class Text : Graphic
    {
        public string text { get; set; }
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;

        /// <summary>Set by a pointer hover, which the game may answer with its own highlight.</summary>
        public bool isPointerInside { get; private set; }

        /// <summary>
        /// Reads the flag alone; Unity's IsInteractable is also false when a parent CanvasGroup
        /// turns interactable off.
        /// </summary>
        public bool IsInteractable()
        {
            return interactable;
        }

        public virtual void OnPointerEnter(BaseEventData eventData)
        {
            isPointerInside = true;
        }
    }

    public class Button : Selectable, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnSubmit(BaseEventData eventData)
        {
            Press();
        }
    }

    public class Toggle : Selectable
    {
        /// <summary>
        /// A plain property; Unity's isOn setter also raises onValueChanged and informs the toggle
        /// group.
        /// </summary>
        public bool isOn { get; set; }
    }

    public class Slider : Selectable
    {
        private float _value;

        public float minValue { get; set; } = 0f;
        public float maxValue { get; set; } = 1f;

        public float value
        {
            get { return _value; }
            // Clamped as in Unity, but with no whole-number rounding and no onValueChanged.
            set { _value = Mathf.Clamp(value, minValue, maxValue); }
        }

        public float normalizedValue
        {
            get { return maxValue == minValue ? 0f : (_value - minValue) / (maxValue - minValue); }
        }
    }

    public class Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData(string text)
            {
                this.text = text;
            }

            public string text { get; set; }
        }

        private int _value;

        public List<OptionData> options { get; } = new List<OptionData>();

        public Text captionText { get; set; }

        public int value
        {
            get { return _value; }
            set
            {
                // Unlike Unity's setter, this one never raises onValueChanged.
                _value = Mathf.Clamp(value, 0, options.Count - 1);
                RefreshShownValue();
            }
        }

        public void RefreshShownValue()
        {
            if (captionText != null && _value >= 0 && _value < options.Count) captionText.text = options[_value].text;
        }
    }

    public class InputField : Selectable
    {
        public string text { get; set; } = string.Empty;

        public Graphic placeholder { get; set; }

        /// <summary>Whether the field takes typing; the stand-in has no caret.</summary>
        public bool isFocused { get; private set; }

        public void ActivateInputField()
        {
            isFocused = true;
        }
    }
}
