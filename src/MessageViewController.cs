/*
 * Holds a scrolling list of chat entry objects under content. Start loads the entry prefab from
 * Resources, and AddChat needs that prefab. RedrawChat makes the child count match the entries and
 * fills the children newest first. Setting redrawNextFrame asks Update to rebuild the layout once.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MessageViewController : MonoBehaviour
{
    /// <summary>
    /// Grows only through AddChat, which includes the placeholders RedrawChat adds.
    /// </summary>
    List<ChatEntry> messages = new List<ChatEntry>();
    public RectTransform content;
    GameObject chatEntryPrefab;
    public bool redrawNextFrame;
    public float pad;
    // Start is called before the first frame update
    void Start()
    {
        chatEntryPrefab = (GameObject)Resources.Load("Chat Entry");
    }

    // Update is called once per frame
    void Update()
    {
        if (redrawNextFrame)
        {
            Debug.Log("Redrew due to 'redrawNextFrame'");
            ForceRedraw();
            redrawNextFrame = false;
        }
    }

    public void AddChat (ChatEntry c)
    {
        messages.Add(c);
        GameObject cm = Instantiate(chatEntryPrefab, content);
        cm.GetComponent<ChatViewController>().SetChatMessage(c);
    }

    public void ForceRedraw ()
    {
        LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
    }

    public void ClearChat ()
    {
        foreach (Transform child in content)
        {
            Destroy(child.gameObject);
        }
    }

    public void RedrawChat(List<ChatEntry> entries)
    {
        // Blank entry with a fresh User, used for the children added below; each one is
        // overwritten by the fill loop.
        ChatEntry cc = new ChatEntry();
        cc.user = new User();
        int missing = entries.Count - content.childCount;
        for (int i = 0; i < missing; i++)
        {
            AddChat(cc);
        }

        // Removes surplus children from the end; Destroy is deferred to the end of the frame, so
        // childCount stays fixed in this loop. Example: 8 children and 5 entries destroy children
        // 7, 6 and 5.
        for (int i = 0; i < content.childCount - entries.Count; i++)
        {
            Destroy(content.GetChild(content.childCount - 1 - i).gameObject);
        }

        ChatViewController[] cvcs = content.GetComponentsInChildren<ChatViewController>();

        for (int i = 0; i < Mathf.Min(cvcs.Length, entries.Count); i++)
        {
            try
            {
                // Child i shows entries[Count - 1 - i], so the first child holds the newest entry;
                // with 3 entries, child 0 gets entries[2].
                cvcs[i].SetChatMessage(entries[entries.Count - i - 1]);
                cvcs[i].SetWidth(content.rect.width - pad);
            }
            catch
            {
                // The width is still set when filling fails, so the child keeps its layout.
                Debug.LogError(string.Format("Error: index out of range. But why? {0} {1} {2}", cvcs.Length, i, entries.Count));
                cvcs[i].SetWidth(content.rect.width - pad);
            }
        }
    }
}
