/*
 * Fills one chat row from a ChatEntry: a bold header made of room, sender and private-message tag,
 * the message text, the sender's color, and a background that shows moderator posts.
 */
using System.Linq;
using UnityEngine.UI;
using UnityEngine;
using TMPro;

public class ChatViewController : MonoBehaviour{
	public Image background;
	public Color modColor;
	public Image userImage;
	
	public TMP_InputField text;
	public RectTransform textRect;
	public RectTransform inputFieldRect;
	ChatEntry chat;

	public void SetChatMessage(ChatEntry c){
		chat = c;
		// Only a local user in room -1 sees the room prefix, for example "Room 3, ".
		string room = HyperChatController.instance.localUser.room == -1 ? "Room " + c.room + ", " : "";
		
		string privateMessage = "";
		if (c.messageType == MessageClass.Private) {
			privateMessage = " (Private Message)";
			try {
                // First throws when no user has that ID; the empty catch then keeps the plain "
                // (Private Message)" tag.
                User targetUser = GameStateInterface.instance.userLookup.Values.Where(o => o.uniqueID == c.toUserID).First();
                if (targetUser != null)
                {
                    privateMessage = " (Private Message to " + targetUser.username + ")";
                }
			}
			catch {
				
			}
		}
		
		userImage.color = chat.user.GetColor();

		// Entries with an empty username show only the message, without the bold header.
		if (chat.user.username == ""){
			text.text = chat.message;
		}
		else{
			text.text = "<b>"+ room + chat.user.username + privateMessage + ":</b> " + chat.message;
			
		}
		if (c.user.userType == UserType.Moderator){
			background.color = modColor;
		}
		else{
			background.color = Color.white;
		}
	}

	/// <summary>
	/// Sets the width of the text and the input field, keeping their heights.
	/// </summary>
	public void SetWidth(float f){
		textRect.sizeDelta = new Vector2(f, textRect.sizeDelta.y);
		inputFieldRect.sizeDelta = new Vector2(f, inputFieldRect.sizeDelta.y);
	}
}
