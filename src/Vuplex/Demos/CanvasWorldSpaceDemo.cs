/*
 * Sets the web user agent in Awake. It then finds the scene's CanvasWebViewPrefab, waits for it to
 * initialize, and logs each URL change of its web view.
 */
using Vuplex.WebView;
using UnityEngine;

namespace Vuplex.Demos {

    class CanvasWorldSpaceDemo : MonoBehaviour {

        CanvasWebViewPrefab _canvasWebViewPrefab;

        void Awake() {
            // Awake runs before Start, so this call comes before the wait for the prefab.
            Web.SetUserAgent(false);
        }

        async void Start() {
            _canvasWebViewPrefab = GameObject.Find("CanvasWebViewPrefab").GetComponent<CanvasWebViewPrefab>();
            await _canvasWebViewPrefab.WaitUntilInitialized();
            // Add a handler for when the URL changes.
            _canvasWebViewPrefab.WebView.UrlChanged += (sender, eventArgs) => {
                Debug.Log($"[{nameof(CanvasWorldSpaceDemo)}] URL changed: " + eventArgs.Url);
            };
        }
    }
}
