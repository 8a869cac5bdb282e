// Stand-in for the engine's events and UI (UnityEngine.Events, UnityEngine.UI, TMPro) and the ad
// service (UnityEngine.Advertisements). The console is the screen: a changed text on a visible object
// prints "[object name] text" on standard output, a changed image its sprite's name. The ad service
// is ready once initialized; Show prints a line and calls back Finished.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        protected readonly List<Delegate> listeners = new List<Delegate>();
        public void RemoveAllListeners() { listeners.Clear(); }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void RemoveListener(UnityAction call) { listeners.Remove(call); }
        public void Invoke()
        {
            foreach (Delegate d in listeners.ToArray()) ((UnityAction)d)();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in listeners.ToArray()) ((UnityAction<T0>)d)(arg0);
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : Behaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    /// <summary>A changed sprite on a visible object prints "[object name] sprite name" (empty when cleared).</summary>
    public class Image : Behaviour
    {
        [SerializeField] Sprite shownSprite;
        public Color color = Color.white;

        public Sprite sprite
        {
            get { return shownSprite; }
            set
            {
                if (value == shownSprite) return;
                shownSprite = value;
                if (awoken && gameObject.activeInHierarchy) Console.Out.WriteLine("[" + name + "] " + (value == null ? string.Empty : value.name));
            }
        }
    }

    /// <summary>
    /// In this stub the field is itself a text component; Unity's InputField is a Selectable.
    /// </summary>
    public class InputField : TMPro.TextMeshProUGUI
    {
        public class SubmitEvent : UnityEvent<string> { }
        public SubmitEvent onEndEdit = new SubmitEvent();
    }
}

namespace TMPro
{
    using UnityEngine;

    public class TextMeshProUGUI : Behaviour
    {
        [SerializeField] string shownText = string.Empty;
        public Color color = Color.white;

        public string text
        {
            get { return shownText; }
            set
            {
                value = value ?? string.Empty;
                if (value == shownText) return;
                shownText = value;
                if (awoken && gameObject.activeInHierarchy) Show();
            }
        }
        internal override void OnActivated() { Show(); }
        void Show()
        {
            if (shownText.Length > 0) Console.Out.WriteLine("[" + name + "] " + shownText);
        }
    }
}

namespace UnityEngine.Advertisements
{
    public enum ShowResult { Failed, Skipped, Finished }

    public class ShowOptions
    {
        public Action<ShowResult> resultCallback;
    }

    public static class Advertisement
    {
        static bool initialized;
        /// <summary>
        /// Nothing in this stub ever sets isShowing to true, so it stays false; Unity's
        /// Advertisement.isShowing is true while an ad is playing.
        /// </summary>
        public static bool isShowing { get; private set; }
        public static void Initialize(string gameId, bool testMode) { initialized = true; }
        /// <summary>
        /// This stub ignores the placement id and answers only whether Initialize was called;
        /// Unity's answer depends on whether that placement is ready.
        /// </summary>
        public static bool IsReady(string placementId) { return initialized; }
        public static void Show(string placementId, ShowOptions options)
        {
            Console.Out.WriteLine("[Advertisement] video ad shown (" + (placementId ?? "default") + ")");
            if (options != null && options.resultCallback != null) options.resultCallback(ShowResult.Finished);
        }
    }
}
