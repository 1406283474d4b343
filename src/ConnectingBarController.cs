/*
 * Watches Mirror's client connection every frame and acts on each change between connected and
 * disconnected. On a disconnect it copies the local user and starts a short timer. After that it
 * tries StartClient each time the timer runs out and no attempt is in progress. On reconnect it
 * sets a flag, and the copied user is given back to HyperChatController.Init in a later frame once
 * a local player exists. The status text and the animator's "Connected" flag show each state.
 */
using UnityEngine;
using Mirror;
using TMPro;

/// <summary>
/// Handles connecting to server and everything that comes after, e.g. if we get disconnected
/// </summary>
public class ConnectingBarController : MonoBehaviour
{	
	public float secondsBetweenConnectionAttempts;
	[SerializeField] Timer timeToReconnect;

	Animator animator;

	[SerializeField] bool connected;

    TMP_Text statusText;
    HyperChatController hyperChat;

    bool setUserNextFrame;
	
	void Start()
	{
		animator = GetComponent<Animator>();
        statusText = GetComponentInChildren<TMP_Text>();

        // Until a first disconnect, a missing connection is retried after 5 seconds.
        timeToReconnect = new Timer(5);

        hyperChat = GameObject.Find("App").GetComponent<HyperChatController>();
    }

	void Update()
	{
        MaybeSetUser();

        UpdateConnectionStatus();
        
		if (!connected && timeToReconnect != null) {
			MaybeReconnect();
        }

		UpdateStatusText();
	}

    void MaybeSetUser() {
        // The restore waits until a local player object exists, however many frames that takes.
        if (setUserNextFrame && hyperChat != null && hyperChat.localPlayer != null) {
            hyperChat.Init(hyperChat.userBackup, false);
            setUserNextFrame = false;
        }
    }

	bool IsConnectedToServer() {
		return NetworkClient.isConnected;
	}

	bool IsConnectingToServer() {
		return NetworkClient.isConnecting;
	}

	/// <summary>
	/// Reacts only to changes, so OnConnect and OnDisconnect run once per transition and not every
	/// frame.
	/// </summary>
	void UpdateConnectionStatus() {
		if (IsConnectedToServer() && !connected) {
			OnConnect();
		}
		else if (!IsConnectedToServer() && connected) {
			OnDisconnect();
		}
	}

	void OnConnect() {
		Debug.Log("Connected!");
		connected = true;
		animator.SetBool("Connected", connected);

        //if we have a user backup waiting, restore the user next frame
        if (hyperChat.ready && hyperChat.userBackup != null) {
            setUserNextFrame = true;
        }
    }

	void OnDisconnect() {
		Debug.Log("Disconnected!");
		connected = false;
		animator.SetBool("Connected", connected);
        // The first retry after a drop comes after 0.25 seconds; later ones use
        // secondsBetweenConnectionAttempts.
        timeToReconnect = new Timer(0.25f);

        // Keeps a copy of the local user so it can be restored after reconnecting.
        hyperChat.userBackup = new User(hyperChat.localUser);
    }

	void MaybeReconnect() {
		if (timeToReconnect.IsFinished()) {
			// Does not start a new attempt while one is still in progress.
			if (!IsConnectingToServer()) {
				timeToReconnect = new Timer(secondsBetweenConnectionAttempts);
				Reconnect();
			}
		}
	}

	void Reconnect() {
		NetworkManager.singleton.networkAddress = NetworkSettings.instance.ip;
		NetworkManager.singleton.StartClient();
	}

	void UpdateStatusText() {
		
		if (connected) {
			statusText.text = "Reconnected Successsfully!";
		}
		else if (IsConnectingToServer()) {
			statusText.text = "Reconnecting...";
		}
		else if (timeToReconnect != null) {
			// Rounds the remaining time up, so 2.3 seconds shows as 3.
			statusText.text = "You've been disconnected!\nTrying to reconnect in " + Mathf.Ceil(timeToReconnect.GetTimeRemaining()) + " seconds...";
		}

	}
}
