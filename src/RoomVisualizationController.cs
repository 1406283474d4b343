/*
 * Lays out room icons for a list of rooms and animates traffic between them. Think-tank rooms are
 * spaced evenly on a circle, the waiting room sits at the center scaled by globalRoomSize, and the
 * mod-view room is placed near the bottom-left corner only for standard users. Each frame, every
 * icon may spawn a marker with chance messageProb. With chance propagateProb, a message also flies
 * between two randomly chosen rooms. Init and Reset destroy existing icons before rebuilding, so
 * roomObjects holds only current controllers.
 */
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using TMPro;

public class RoomVisualizationController : MonoBehaviour
{
    [Header("Settings")]
    public float layoutRadius;
    public float messageProb;
    public float propagateProb;
    public float propagateTime;
    public float propagateOffset;
    public float globalRoomSize;

    [Header("References")]
    public static RoomVisualizationController instance;
    public GameObject roomObjectPrefab;
    public MessageAnimator messagePrefab;
    public List<RoomController> roomObjects = new List<RoomController>();
    public RectTransform hoverObject;
    public TMP_Text hoverTitle;
    public TMP_Text hoverMessage;

    public Transform container;

    [Header("Initialization")]
    public List<Room> rooms;


    // Start is called before the first frame update
    void Start()
    {
        instance = this;
        MakeRooms(rooms);   
    }

    // Update is called once per frame
    void Update()
    {
        for (int i = 0; i < roomObjects.Count; i++) {
            // This is a per-frame chance, so the marker rate depends on frame rate: 0.01 at 60 fps
            // gives about 0.6 markers per second per room.
            if (Random.Range(0f, 1f) < messageProb) {
                roomObjects[i].AddMessage();
            }
        }

        if (roomObjects.Count > 0 && Random.Range(0f, 1f) < propagateProb) {
            // Source and target are drawn independently, so a message can start and end at the
            // same room.
            PropagateMessage(roomObjects[Random.Range(0, roomObjects.Count)].r.id, roomObjects[Random.Range(0, roomObjects.Count)].r.id);
        }
    }

    public void PropagateMessage(int roomID1, int roomID2) {
        RoomController r1 = roomObjects.Find(o=>o.r.id == roomID1);
        if (r1 == null) { return; }
        // The endpoint is moved toward the layout origin by propagateOffset along the icon's
        // direction; the waiting room at zero gets no offset, because normalizing a zero vector
        // gives zero.
        Vector2 startPos = (Vector2)(r1.transform.position - propagateOffset * r1.transform.localPosition.normalized);

        RoomController r2 = roomObjects.Find(o=>o.r.id == roomID2);
        if (r2 == null) { return; }
        Vector2 endPos = (Vector2)(r2.transform.position - propagateOffset * r2.transform.localPosition.normalized);

        var m = Instantiate(messagePrefab, transform);
        m.transform.localScale = 0.01f * Vector3.one;
        m.transform.position = startPos;
        m.Init(startPos, endPos, propagateTime);
    }

    public void LogMessageInRoom(ChatEntry c) {
        Debug.Log("Adding Message To Room");
        int id = roomObjects.FindIndex(o=>o.r.id == c.room);
        Debug.Log(string.Format("IDX: {0}", id));
        // Messages for rooms without an icon are dropped.
        if (id >= 0) roomObjects[id].AddMessage();
    }


    public void Init(List<Room> roomList){
        Reset();
        MakeRooms(roomList);
    }

    public void Reset(){
        for (int i =0; i < roomObjects.Count; i++){
            Destroy(roomObjects[i].gameObject);
        }
        roomObjects.Clear();
    }

    public void Close(){
        Reset();
        gameObject.SetActive(false);
    }

    void MakeRooms(List<Room> roomList) {
        // Spawn Think Tanks
        for (int i = 0; i < roomList.Where(o=>o.type == RoomType.ThinkTank).ToList().Count; i++) {
            Room r = roomList.Where(o=>o.type == RoomType.ThinkTank).ToList()[i];
            // Angles start at π/2 (the top) and step clockwise by 2π/n; with four think tanks the
            // icons land at the top, right, bottom and left.
            float theta = -i * 2 * Mathf.PI / roomList.Where(o=>o.type == RoomType.ThinkTank).ToList().Count + Mathf.PI/2f;
            RoomController roomController = Instantiate(roomObjectPrefab, container).GetComponent<RoomController>();
            roomController.Init(r, hoverObject, hoverTitle, hoverMessage);
            roomController.transform.localPosition = new Vector2(Mathf.Cos(theta), Mathf.Sin(theta)) * layoutRadius;
            roomObjects.Add(roomController);
        }

        foreach (Room r in roomList.Where(o=>o.type != RoomType.ThinkTank).ToList()) {
            if (r.type == RoomType.Waiting) {
                RoomController roomController = Instantiate(roomObjectPrefab, container).GetComponent<RoomController>();
                roomController.Init(r, hoverObject, hoverTitle, hoverMessage);

                roomController.transform.localPosition = Vector2.zero;
                roomController.transform.localScale = Vector2.one * globalRoomSize;
                roomObjects.Add(roomController);
            }
            if (r.type == RoomType.ModView && HyperChatController.instance.localUser.userType == UserType.Standard) {
                RoomController roomController = Instantiate(roomObjectPrefab, container).GetComponent<RoomController>();
                roomController.Init(r, hoverObject, hoverTitle, hoverMessage);
                RectTransform rt = roomController.GetComponent<RectTransform>();
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.zero;
                rt.pivot = Vector2.zero;
                // Offsets 20 units inward from the left edge of the parent's rect and from the
                // bottom edge of this object's own rect, both measured from their centers.
                rt.localPosition  = new Vector2(20 - transform.parent.GetComponent<RectTransform>().rect.width/2f, 20 - GetComponent<RectTransform>().rect.height/2f);
                roomObjects.Add(roomController);
            }
        }
        // The hover panel is moved to the last sibling so it draws above the icons just added.
        hoverObject.SetAsLastSibling();
    }
}
