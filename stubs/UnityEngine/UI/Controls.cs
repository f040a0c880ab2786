// Stand-in for Unity's UI controls and helpers (Selectable, Button, Slider, InputField, Text, Mask, RectMask2D, CanvasScaler, GraphicRaycaster): values held, events raised when set.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    /// <summary>A click is onClick.Invoke().</summary>
    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        private float _value;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float minValue { get; set; }

        public float maxValue { get; set; } = 1f;

        public bool wholeNumbers { get; set; }

        public float value
        {
            get => _value;
            set
            {
                float next = Mathf.Clamp(value, minValue, maxValue);
                if (wholeNumbers) next = Mathf.Round(next);
                if (next == _value) return;
                _value = next;
                onValueChanged.Invoke(next);
            }
        }

        /// <summary>An arrow key's step: one whole number, or a tenth of the range.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnMove(AxisEventData eventData)
        {
            float step = wholeNumbers ? 1f : (maxValue - minValue) * 0.1f;
            switch (eventData.moveDir)
            {
                case MoveDirection.Left:
                case MoveDirection.Down:
                    value -= step;
                    break;
                case MoveDirection.Right:
                case MoveDirection.Up:
                    value += step;
                    break;
            }
        }
    }

    /// <summary>Unity's older input field, which the code only looks for by name.</summary>
    public class InputField : Selectable
    {
        public string text { get; set; } = "";
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";

        public int fontSize { get; set; } = 14;
    }

    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class RectMask2D : UIBehaviour
    {
        /// <summary>How far in from each side (left, bottom, right, top) the mask clips.</summary>
        public Vector4 padding { get; set; }
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        private float _scaleFactor = 1f;

        public ScaleMode uiScaleMode { get; set; }

        public float referencePixelsPerUnit { get; set; } = 100f;

        /// <summary>Passed on to the canvas, as Unity's scaler does with a constant pixel size.</summary>
        public float scaleFactor
        {
            get => _scaleFactor;
            set
            {
                _scaleFactor = value;
                Canvas canvas = GetComponent<Canvas>();
                if (canvas != null) canvas.scaleFactor = value;
            }
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour
    {
    }
}
