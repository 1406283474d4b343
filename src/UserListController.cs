/*
 * Shows the member list. SetUsernames keeps named users and moderators and builds labels that mark
 * moderators with " (mod)". It resizes a pool of prefab entries to match, then writes each label
 * and colors the entry for the local user differently.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Random = UnityEngine.Random;

public class UserListController : MonoBehaviour
{
    /// <summary>
    /// Entry i shows usernames[i]; the pool grows or shrinks to match the label count.
    /// </summary>
    private List<GameObject> objectList = new List<GameObject>();
    private GameObject usernamePrefab;

    [Header("Readouts")]
    public List<string> usernames;

    [Header("Settings")]
    public Color yourUserColor;
    public Color otherUserColor;

    [Header("Resources")]
    public TMP_Text userCounter;
    public Transform usernameListContainer;
    // Start is called before the first frame update
    void Start()
    {
        // UpdateNumObjects instantiates this prefab, so it must load before SetUsernames adds
        // entries.
        usernamePrefab = (GameObject)Resources.Load("Username Entry");
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    public void SetUsernames(List<User> userList, User localUser)
    {
        // Moderators stay even with an empty name; this filter runs before building labels so
        // userList and usernames share indices.
        userList = userList.Where((o) => { return o.username != "" || o.userType == UserType.Moderator; }).ToList();
        usernames = userList.Select((o) => { return o.username + ((o.userType == UserType.Moderator) ? " (mod)" : ""); }).ToList();
        UpdateNumObjects();

        userCounter.text = $"MEMBERS ({usernames.Count})";

        for (int i = 0; i < usernames.Count; i++)
        {
            objectList[i].GetComponentInChildren<TMP_Text>().text = usernames[i];
            // The local user is recognised by uniqueID, not by name.
            objectList[i].GetComponentInChildren<Image>().color = userList[i].uniqueID == localUser.uniqueID ? yourUserColor : otherUserColor;
        }
    }

    public void UpdateNumObjects()
    {
        while(objectList.Count < usernames.Count)
        {
            GameObject g = Instantiate(usernamePrefab, usernameListContainer);
            objectList.Add(g);
        }

        // Removes from the front; every remaining entry is rewritten afterwards, so which ones go
        // does not matter.
        while (objectList.Count > usernames.Count)
        {
            Destroy(objectList[0].gameObject);
            objectList.Remove(objectList[0]);
        }
    }
}
