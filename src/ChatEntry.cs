/*
 * Serializable record of one chat message: sender, room, visibility, round, topic, timestamp, id
 * and recipient. The full constructor leaves round, topic, timestamp and id at their defaults, and
 * the empty one leaves every field at its default.
 */
using UnityEngine;

[System.Serializable]
public class ChatEntry{

    public User user;
	public int room;
	public MessageClass messageType;
    
	public int round;
	public int topic;

    public float timestamp;
     public int id;

    public string message = "";
    public string toUserID = "";


	public ChatEntry() {
	}

    public ChatEntry(string message, User user, int room = 0, MessageClass messageClass = MessageClass.Public, string toUserID = "") {
        this.message = message;
        this.user = user;
        this.room = room;
        this.messageType = messageClass;
        this.toUserID = toUserID;
    }
    

}

/// <summary>
/// Private messages name their recipient through toUserID.
/// </summary>
public enum MessageClass { Public, Private, ModOnly }
