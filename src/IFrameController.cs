/*
 * Drives a side panel that shows either a web view or a room visualization, and splits a fixed
 * width between that panel and the chat area. Start applies a closed default. Update waits for
 * HyperChatController to report ready, then applies the settings held by GameStateInterface once;
 * after that, MaybeSetIFrameSettings forwards later settings. SetIFrameSettings either closes the
 * panel, builds a new web view asynchronously, or reuses the existing view or room display. Panel
 * width comes from a per-mode table, and the chat gets 1720 minus that width.
 */
using System.Collections.Generic;
using UnityEngine;
using Vuplex.WebView;
using System.Linq;
using UnityEngine.UI;

[System.Serializable]
public class IFrameSettings
{
    /// <summary>
    /// Chooses the panel width in ResizeCanvas; Closed also hides the web view and the room
    /// display.
    /// </summary>
    public IFrameMode mode;
    /// <summary>
    /// Either a page address or the special value "rooms", which shows the room visualization
    /// instead of a page.
    /// </summary>
    public string url;
    public string param;

    public IFrameSettings()
    {
        url = "portal.example";
        mode = IFrameMode.Closed;
        param = "";
    }

    public IFrameSettings(string s, IFrameMode m, string param = "")
    {
        url = s;
        mode = m;
        this.param = param;
    }
}

public class IFrameController : MonoBehaviour
{
    public static IFrameController instance;

    CanvasWebViewPrefab viewPrefab;
    public CanvasWebViewPrefab viewResource;
    public RoomVisualizationController roomVis;
    public RectTransform viewTransform;
    public RectTransform hyperChatTransform;
    private string defaultURL = "portal.example";
    /// <summary>
    /// Set once, on the first frame HyperChatController is ready; until then MaybeSetIFrameSettings
    /// drops incoming settings.
    /// </summary>
    bool ready = false;

    void Awake()
    {

    }
    void Start()
    {
        instance = this;
        SetIFrameSettings(new IFrameSettings(defaultURL, IFrameMode.Closed));
    }

    void Update()
    {
        if (HyperChatController.instance.ready && !ready)
        {
            ready = true;
            SetIFrameSettings(GameStateInterface.instance.iFrameSettings);
        }
    }

    /// <summary>
    /// Applies the settings only once the chat view is ready
    /// </summary>
    public void MaybeSetIFrameSettings(IFrameSettings s)
    {
        if (ready)
        {
            SetIFrameSettings(s);
        }
    }

    public void SetIFrameSettings(IFrameSettings s)
    {
        Debug.Log(s);
        if (s.mode == IFrameMode.Closed)
        {
            CloseCanvas(s);
            return;
        }

        Debug.Log("1");

        // A new web view is built only when none exists and the target is a real page; "rooms" and
        // an existing view both fall through to reuse the current state.
        if (viewPrefab == null && ShouldLoadIframe(s))
        {
            Debug.Log("2");
            MakeNewCanvas(s);
            return;
        }

        Debug.Log("3");
        
        // Reached with an existing view or with "rooms"; LoadUrl handles both, and the resize then
        // applies the new mode's width.
        LoadUrl(s.url);
        ResizeCanvas(s);
    }

    public bool ShouldLoadIframe(IFrameSettings s)
    {
        if (s.mode == IFrameMode.Closed)
        {
            return false;
        }

        if (s.url == "rooms")
        {
            return false;
        }

        return true;
    }

    public void LoadUrl(string url)
    {
        // "rooms" destroys any web view and shows the room visualization, filled from the current
        // room list.
        if (url == "rooms")
        {
            if (viewPrefab != null)
            {
                Destroy(viewPrefab.gameObject);
            }

            roomVis.gameObject.SetActive(true);

            roomVis.Init(GameStateInterface.instance.rooms.ToList());
        }
        else
        {
            // Assumes a web view exists, which holds when this is reached through MakeNewCanvas
            // after initialization or through SetIFrameSettings with a live view.
            viewPrefab.WebView.LoadUrl(url);
        }
    }

    public void CloseCanvas(IFrameSettings s)
    {
        roomVis.gameObject.SetActive(false);
        if (viewPrefab != null)
        {
            Destroy(viewPrefab.gameObject);
        }

        // Resizes to the given mode rather than to zero, so when MakeNewCanvas calls this the
        // panel already takes its final width.
        ResizeCanvas(s);
        // Forces the chat layout to pick up its new width in this frame rather than on the next
        // layout pass.
        LayoutRebuilder.ForceRebuildLayoutImmediate(hyperChatTransform);
    }

    /// <summary>
    /// async void, so the caller returns before the view exists; the URL load and resize run only
    /// after WaitUntilInitialized completes.
    /// </summary>
    public async void MakeNewCanvas(IFrameSettings s)
    {
        CloseCanvas(s);
        viewPrefab = Instantiate(viewResource, transform);
        await viewPrefab.WaitUntilInitialized();
        print("Made canvas; making iframe");
        LoadUrl(s.url);
        ResizeCanvas(s);
    }

    public void ResizeCanvas(IFrameSettings s)
    {
        Debug.Log(string.Format("Resizing: {0}, {1}", s.mode, viewTransform.sizeDelta));
        Debug.Log(viewTransform.sizeDelta);
        // Example: Narrow gives a 650 panel and a 1720 - 650 = 1070 chat; Wide gives 950 and 770;
        // Closed gives 0 and 1720.
        Dictionary<IFrameMode, float> sizes = new()
        {
            { IFrameMode.Closed, 0 },
            { IFrameMode.Narrow, 650 },
            { IFrameMode.Wide, 950 }
        };
        // Only the widths change; both heights are kept.
        viewTransform.sizeDelta = new Vector2(sizes[s.mode], viewTransform.sizeDelta.y);
        hyperChatTransform.sizeDelta = new Vector2(1720 - sizes[s.mode], hyperChatTransform.sizeDelta.y);
    }
}

/// <summary>
/// ResizeCanvas's table has an entry for each of these three modes.
/// </summary>
public enum IFrameMode { Closed, Narrow, Wide }
