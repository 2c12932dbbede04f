// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events): the text, button and input field
// components that Jotunn's GUIManager stand-in creates and the terminal panel drives. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void RemoveAllListeners() => _listeners.Clear();

        public void Invoke()
        {
            foreach (UnityAction listener in _listeners.ToArray()) listener();
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);

        public void RemoveAllListeners() => _listeners.Clear();

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in _listeners.ToArray()) listener(arg0);
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Text : MonoBehaviour
    {
        public string text = string.Empty;
        public Font font;
        public int fontSize = 14;
        public Color color = Color.white;
    }

    public class Button : MonoBehaviour
    {
        public sealed class ButtonClickedEvent : UnityEvent
        {
        }

        public bool interactable = true;
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class InputField : MonoBehaviour
    {
        public enum ContentType
        {
            Standard,
            IntegerNumber
        }

        public sealed class OnChangeEvent : UnityEvent<string>
        {
        }

        private string _text = string.Empty;

        public ContentType contentType = ContentType.Standard;
        public Text placeholder;
        public OnChangeEvent onValueChanged = new OnChangeEvent();

        /// <summary>Setting the text raises onValueChanged, as typing does.</summary>
        public string text
        {
            get => _text;
            set
            {
                string next = value ?? string.Empty;
                // A value that does not parse as an integer is dropped whole in this stub, unlike
                // Unity, which filters it character by character, so "12a" gives "12" there.
                if (contentType == ContentType.IntegerNumber && next.Length > 0 && !int.TryParse(next, out _)) return;
                if (next == _text) return;
                _text = next;
                onValueChanged.Invoke(_text);
            }
        }
    }
}
