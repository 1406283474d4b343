// Stand-in for Unity's UI packages the scripts use: UnityEngine.UI, TMPro (TextMeshPro),
// UnityEngine.Events and UnityEngine.EventSystems. Nothing is drawn (layout and drawing are the
// renderer's); texts, colours, values and events are kept and raised as Unity does.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>A listener set in the scene (the Inspector): serialized, so a clone calls its own copy of the target.</summary>
    [Serializable]
    public class PersistentCall
    {
        public Object target;
        public string methodName = "";
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        [SerializeField] List<PersistentCall> calls = new List<PersistentCall>();

        public void AddPersistentListener(Object target, string methodName) => calls.Add(new PersistentCall { target = target, methodName = methodName });

        protected void InvokePersistent(params object[] args)
        {
            foreach (PersistentCall call in calls.ToArray())
            {
                if (call.target == null) { continue; }
                MethodInfo m = Host.FindMethod(call.target.GetType(), call.methodName, args.Length);
                m?.Invoke(call.target, args);
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            InvokePersistent();
            foreach (UnityAction a in listeners.ToArray()) { a(); }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            InvokePersistent(arg0);
            foreach (UnityAction<T0> a in listeners.ToArray()) { a(arg0); }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public Vector2 scrollDelta;
    }

    public interface IScrollHandler
    {
        void OnScroll(PointerEventData eventData);
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Color color = Color.white;
    }

    public class Button : Behaviour
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public bool interactable = true;
        public Image image;

        public ButtonClickedEvent onClick => m_OnClick;

        /// <summary>A click: does nothing on a button that is inactive, disabled or not interactable.</summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled && interactable) { onClick.Invoke(); }
        }
    }

    public class Slider : Behaviour
    {
        public float value;
    }

    public class ScrollRect : Behaviour, IScrollHandler
    {
        public RectTransform content;

        /// <summary>Moves the content by the scroll delta (scrolling up moves it down, as Unity's does).</summary>
        public void OnScroll(PointerEventData data)
        {
            content.localPosition += new Vector3(data.scrollDelta.x, -data.scrollDelta.y, 0);
        }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}

namespace TMPro
{
    public class TMP_Text : Behaviour
    {
        [SerializeField] string m_text = "";
        public Color color = Color.black;

        public string text { get => m_text; set => m_text = value ?? ""; }
        public float alpha { get => color.a; set => color.a = value; }
    }

    public class TMP_InputField : Behaviour
    {
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] string m_Text = "";
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public bool interactable = true;

        /// <summary>Setting a new value raises onValueChanged.</summary>
        public string text
        {
            get => m_Text;
            set
            {
                value ??= "";
                if (value == m_Text) { return; }
                m_Text = value;
                onValueChanged.Invoke(value);
            }
        }

        public void Select() { }
        public void ActivateInputField() { }
    }
}
