/*
 * Forwards scroll events received by this object to the ScrollRect on the scene object named
 * "Message Viewer", found in Start.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ViewPortScrollController : MonoBehaviour, IScrollHandler
{
    public ScrollRect scrollRect;

    // Start is called before the first frame update
    void Start()
    {
        scrollRect = GameObject.Find("Message Viewer").GetComponent<ScrollRect>();
    }

    public virtual void OnScroll(PointerEventData data)
    {
        scrollRect.OnScroll(data);
    }
}
