// Plain stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems and TextMesh Pro): not the real engine. Nothing is
// drawn; the values, the events and the pointer raycast are real.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>A UI root.</summary>
    public class Canvas : Behaviour { }
}

namespace UnityEngine.UI
{
    /// <summary>A drawn UI element with a colour.</summary>
    public class Graphic : Behaviour
    {
        public Color color = Color.white;

        /// <summary>The element's rectangle.</summary>
        public RectTransform rectTransform => transform as RectTransform;
    }

    /// <summary>An image.</summary>
    public class Image : Graphic
    {
        public Sprite sprite;
    }

    /// <summary>A legacy text.</summary>
    public class Text : Graphic
    {
        public string text = "";
    }

    /// <summary>A UI element that can be interacted with.</summary>
    public class Selectable : Behaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;

        /// <summary>The target graphic as an image.</summary>
        public Image image { get => targetGraphic as Image ?? GetComponent<Image>(); set => targetGraphic = value; }

        // Whether it is active, enabled and interactable.
        public bool IsInteractable() => interactable && isActiveAndEnabled;
    }

    /// <summary>A button: a click raises onClick when it is interactable.</summary>
    public class Button : Selectable, IPointerClickHandler
    {
        /// <summary>The click event.</summary>
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        // A click.
        public void OnPointerClick(PointerEventData eventData)
        {
            if (IsInteractable())
            {
                onClick.Invoke();
            }
        }
    }

    /// <summary>A toggle: isOn raises onValueChanged when it changes; a click flips it.</summary>
    public class Toggle : Selectable, IPointerClickHandler
    {
        [SerializeField] private bool isOnValue;
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();

        /// <summary>Whether it is on.</summary>
        public bool isOn
        {
            get => isOnValue;
            set
            {
                if (isOnValue == value)
                {
                    return;
                }
                isOnValue = value;
                onValueChanged.Invoke(value);
            }
        }

        // A click.
        public void OnPointerClick(PointerEventData eventData)
        {
            if (IsInteractable())
            {
                isOn = !isOn;
            }
        }
    }

    /// <summary>A slider: value (clamped, whole numbers when asked) raises onValueChanged when it changes.</summary>
    public class Slider : Selectable
    {
        [SerializeField] private float valueField;
        public float minValue = 0f;
        public float maxValue = 1f;
        public bool wholeNumbers;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();

        /// <summary>The slider's value.</summary>
        public float value
        {
            get => valueField;
            set
            {
                float clamped = Mathf.Clamp(wholeNumbers ? MathF.Round(value) : value, minValue, maxValue);
                if (clamped == valueField)
                {
                    return;
                }
                valueField = clamped;
                onValueChanged.Invoke(clamped);
            }
        }
    }

    /// <summary>A scrollbar: value in [0, 1] raises onValueChanged when it changes.</summary>
    public class Scrollbar : Selectable
    {
        [SerializeField] private float valueField;
        public float size = 0.2f;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();

        /// <summary>The scroll position.</summary>
        public float value
        {
            get => valueField;
            set
            {
                float clamped = Mathf.Clamp01(value);
                if (clamped == valueField)
                {
                    return;
                }
                valueField = clamped;
                onValueChanged.Invoke(clamped);
            }
        }
    }

    /// <summary>Padding around a layout.</summary>
    [Serializable]
    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;
    }

    /// <summary>Lays out its children.</summary>
    public abstract class LayoutGroup : Behaviour
    {
        public RectOffset padding = new RectOffset();
    }

    /// <summary>Lays out its active children in a grid, row by row from the top left, constraintCount columns.</summary>
    public class GridLayoutGroup : LayoutGroup
    {
        /// <summary>How the columns are constrained.</summary>
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }

        public Vector2 cellSize = new Vector2(100, 100);
        public Vector2 spacing;
        public Constraint constraint = Constraint.FixedColumnCount;
        public int constraintCount = 2;

        /// <summary>Places the active children now (the host calls it once a scene is built): the first cell's centre sits at
        /// the group's position, moved by the padding.</summary>
        public void LayoutNow()
        {
            Transform[] children = transform.children.Where(c => c.gameObject.activeSelf).ToArray();
            for (int i = 0; i < children.Length; i++)
            {
                int column = i % Math.Max(1, constraintCount);
                int row = i / Math.Max(1, constraintCount);
                children[i].localPosition = new Vector3(padding.left - padding.right + column * (cellSize.x + spacing.x), padding.bottom - padding.top - row * (cellSize.y + spacing.y), children[i].localPosition.z);
            }
        }
    }

    /// <summary>Finds the active UI elements under a pointer.</summary>
    public class GraphicRaycaster : Behaviour
    {
        // The active graphics and selectables under this canvas whose rectangle holds the pointer, topmost (last drawn) first.
        public void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            foreach (GameObject hit in GetComponentsInChildren<Transform>().Select(t => t.gameObject).Reverse())
            {
                if (hit.transform is RectTransform rect && (hit.GetComponent<Graphic>() is not null || hit.GetComponent<Selectable>() is not null) && rect.Holds(eventData.position))
                {
                    resultAppendList.Add(new RaycastResult { gameObject = hit });
                }
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>Handles pointer clicks.</summary>
    public interface IPointerClickHandler
    {
        // A click.
        void OnPointerClick(PointerEventData eventData);
    }

    /// <summary>The UI's event system.</summary>
    public class EventSystem : Behaviour { }

    /// <summary>The data of an event.</summary>
    public class BaseEventData
    {
        // Data for an event system.
        public BaseEventData(EventSystem eventSystem) { }
    }

    /// <summary>A pointer event.</summary>
    public class PointerEventData : BaseEventData
    {
        public Vector2 position;

        // A pointer event for an event system.
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    /// <summary>A raycast hit.</summary>
    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    /// <summary>The event types that an EventTrigger handles.</summary>
    public enum EventTriggerType { PointerEnter, PointerExit, PointerClick }

    /// <summary>Calls its entries' callbacks for pointer events.</summary>
    public class EventTrigger : MonoBehaviour
    {
        /// <summary>A callback.</summary>
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        /// <summary>An event type and its callback.</summary>
        public class Entry
        {
            public EventTriggerType eventID;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers = new List<Entry>();

        // Calls the callbacks of an event type.
        public void Raise(EventTriggerType type, BaseEventData eventData)
        {
            foreach (Entry entry in triggers.Where(e => e.eventID == type).ToArray())
            {
                entry.callback.Invoke(eventData);
            }
        }

        // The pointer entered.
        public void OnPointerEnter(PointerEventData eventData) => Raise(EventTriggerType.PointerEnter, eventData);

        // The pointer left.
        public void OnPointerExit(PointerEventData eventData) => Raise(EventTriggerType.PointerExit, eventData);
    }
}

namespace TMPro
{
    /// <summary>A TextMesh Pro text.</summary>
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
    }

    /// <summary>A TextMesh Pro UI text.</summary>
    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>A TextMesh Pro input field.</summary>
    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public string text = "";
    }
}
