/*
 * Wraps a user, or a user with a chat entry, into Mirror network messages and sends them from the
 * client with NetworkClient.Send. The two structs are the payloads, each carrying the fields set
 * by its sender.
 */
using UnityEngine;
using Mirror;
using UnityEngine.Networking;
using OpenAI.GPT3.ObjectModels.RequestModels;
using OpenAI.GPT3.ObjectModels;
using OpenAI.GPT3.Managers;
using System.Text.Json.Serialization;
using System.Text.Json;
using UnityEngine.Events;
using static ChatGPTInterface;

public class Messager : MonoBehaviour
{
    /// <summary>
    /// Sends a log in message
    /// </summary>
    public void SendUserLogin(User u) {
        var msg = new UserLoginMessage {
            user = u
        };
        NetworkClient.Send(msg);
        Debug.Log($"UserLogin sent: {msg}");
    }

    public void SendChatEntry(User u,ChatEntry c) {
        var msg = new ChatEntryMessage {
            user = u,
            chatEntry = c
        };
        NetworkClient.Send(msg);
        Debug.Log($"Chat Message sent: {msg}");
    }
    public struct UserLoginMessage : NetworkMessage
    {
        public User user;
    }
    public struct ChatEntryMessage : NetworkMessage
    {
        public User user;
        public ChatEntry chatEntry;

    }

}
