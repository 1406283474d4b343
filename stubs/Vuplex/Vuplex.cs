// Stand-in for the Vuplex web view: a browser is not rebuilt, so nothing is drawn or fetched; the web
// view keeps its URL and raises UrlChanged when it loads one.
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Vuplex.WebView
{
    public class UrlChangedEventArgs : EventArgs
    {
        public string Url { get; }

        public UrlChangedEventArgs(string url) { Url = url; }
    }

    public class WebViewStandIn
    {
        public string Url { get; private set; } = "";
        public event EventHandler<UrlChangedEventArgs> UrlChanged;

        public void LoadUrl(string url)
        {
            Url = url;
            UrlChanged?.Invoke(this, new UrlChangedEventArgs(url));
        }
    }

    public class CanvasWebViewPrefab : MonoBehaviour
    {
        readonly TaskCompletionSource<bool> initialized = new TaskCompletionSource<bool>();

        public WebViewStandIn WebView { get; private set; }

        /// <summary>Completes once the prefab has started.</summary>
        public Task WaitUntilInitialized() => initialized.Task;

        void Start()
        {
            WebView = new WebViewStandIn();
            initialized.TrySetResult(true);
        }
    }

    public static class Web
    {
        public static bool mobileUserAgent { get; private set; }

        public static void SetUserAgent(bool mobile) => mobileUserAgent = mobile;
    }
}
