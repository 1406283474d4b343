/*
 * Finds the scene's CanvasWebViewPrefab, waits until it is initialized, then logs every URL change
 * of its web view.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Vuplex.WebView;

namespace Vuplex.Demos {
    class CanvasWebViewDemo : MonoBehaviour {

        CanvasWebViewPrefab _canvasWebViewPrefab;

        async void Start() {
            _canvasWebViewPrefab = GameObject.Find("CanvasWebViewPrefab").GetComponent<CanvasWebViewPrefab>();
            // WebView is used only after this await; because Start is async void, Unity does not
            // wait for it to finish.
            await _canvasWebViewPrefab.WaitUntilInitialized();
            // Add a handler for when the URL changes.
            _canvasWebViewPrefab.WebView.UrlChanged += (sender, eventArgs) => {
                Debug.Log($"[{nameof(CanvasWebViewDemo)}] URL changed: " + eventArgs.Url);
            };
        }
    }
}
