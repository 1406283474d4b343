/*
 * Picks the server host string at Awake from the inspector's context and exposes the component as
 * a singleton. Each of the three contexts overwrites any ip set in the inspector.
 */
using UnityEngine;
public class NetworkSettings : MonoBehaviour
{
    [Header("Settings")]
    public NetworkContext context;

    public string ip;

    /// <summary>
    /// Assigned in Awake, so it is null until this component has woken.
    /// </summary>
    public static NetworkSettings instance { get; private set; }

    public void Awake() { 
        instance = this;
        if (context == NetworkContext.Local) {
            ip = "chat.server.example";
        } else if (context == NetworkContext.Prod) {
            ip = "chat.server.example";
        } else if (context == NetworkContext.Demo) {
            ip = "203.0.113.71";
        }
    }
}

public enum NetworkContext { Local, Prod, Demo }
