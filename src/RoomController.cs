/*
 * Drives one room icon on the map. It highlights when the local user is in this room, spawns a
 * marker for each AddMessage call, shows the shared hover panel with live user and message counts,
 * and asks the local player to join the room when clicked. Init binds the room and the hover panel
 * that all icons share.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Linq;

public class RoomController : MonoBehaviour
{
    [Header("Variables")]
    public Room r;
    public Color selectedColor;
    public float messageDist;
    public float messageZ;
    List<GameObject> messageIndicators;

    [Header("References")]
    public GameObject messageIndicator;
    public Image roomIcon;
    public RectTransform hoverObject;
    public TMP_Text hoverTitle;
    public TMP_Text hoverMessage;
    public Transform backgroundGroup;

    public TMP_Text roomName;
    // Update is called once per frame
    void Update()
    {
        // The highlight colour is refreshed only every fifth frame.
        if (Time.frameCount % 5 == 0) {
            roomIcon.color = HyperChatController.instance.localUser.room == r.id ?
                selectedColor :
                Color.white;
        }
    }

    public void Init(Room r, RectTransform hoverObject, TMP_Text hoverTitle, TMP_Text hoverMessage)
    {
        this.r = r;
        this.hoverObject = hoverObject;
        this.hoverTitle = hoverTitle;
        this.hoverMessage = hoverMessage;

        // Rooms with a positive id show the number; an id of 0 or below shows the name.
        roomName.text = r.id > 0 ? r.id.ToString() : r.name;
        hoverObject.gameObject.SetActive(false);
    }

    public void AddMessage()
    {
        Debug.Log("Added message to room: " + r.name);
        GameObject.Instantiate(messageIndicator, backgroundGroup);
    }

    void OnMouseOver() {
        hoverObject.gameObject.SetActive(true);
        // The hover panel sits messageDist above the icon, at depth messageZ.
        hoverObject.transform.localPosition = transform.localPosition + new Vector3(0, messageDist, messageZ);
        hoverTitle.text = r.name;

        // The room's position in GameStateInterface.rooms is used as the index into
        // roomMessageCount.
        int numMessages = GameStateInterface.instance.roomMessageCount[
            GameStateInterface.instance.rooms.FindIndex(o => o.id == r.id)
        ];
        
        // Users are counted from the shared lookup by current room id, so the count follows moves
        // between rooms.
        int numUsers = GameStateInterface.instance.userLookup.Where(o => o.Value.room == r.id).Count();

        hoverMessage.text = string.Format("{0} Users\n{1} Messages", numUsers, numMessages);
    }

    void OnMouseExit() {
        Debug.Log("Mouse left GameObject.");
        hoverObject.gameObject.SetActive(false);
    }

    void OnMouseDown() {
        // Only standard users can join rooms by clicking
        if (HyperChatController.instance.localUser.userType == UserType.Standard)
        {
            HyperChatController.instance.localPlayer.TryJoinRoom(r.id);            
        }
    }

    
}
