/*
 * Sends test chat messages from the local player to put load on the chat. Update first finds the
 * GameStateInterface by its clone name, then the local Player, giving it this tester's User and
 * marking it inactive. After that, every frame sends a burst of random length. Each check ends the
 * burst with probability likelihoodToEnd, so a frame sends (1 - p) / p messages on average and may
 * send none.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class LoadTester : MonoBehaviour
{
    [Range(0.05f, 1)] public float likelihoodToEnd = 0.5f;
    public int numMessagesSubmitted;
    public string message;
    /// <summary>
    /// Messages go to a room index from 0 to rooms - 1, since the integer Random.Range excludes its
    /// upper bound.
    /// </summary>
    [Range(1, 5)] public int rooms = 1;

    GameStateInterface gameState;
    Player player;
    public User user;

    void Start()
    {
        user = new User();
        user.AssignUniqueID();
        user.username = "Load Tester + ";
    }

    void FindGameState()
    {
        Debug.Log("Searching For GameState");
        // Matches the name Unity gives an instantiated copy of the GameStateInterface prefab.
        GameObject g = GameObject.Find("GameStateInterface(Clone)");
        if (g != null)
        {
            gameState = g.GetComponent<GameStateInterface>();
            Debug.Log("Found GameState");
        }
    }

    void FindPlayer()
    {
        Debug.Log("Searching For Player");
        Player[] pArr = FindObjectsOfType<Player>();
        foreach (Player p in pArr)
        {
            if (p.isLocalPlayer)
            {
                player = p;
                player.user = user;
                player.inactive = true;
                Debug.Log("Found Player");
            }
        }
    }

    bool GetEnd()
    {
        return Random.Range(0f, 1f) < likelihoodToEnd;
    }

    void SetNewUsername ()
    {
        user.username = "Load Tester + " + numMessagesSubmitted.ToString();
    }

    void SubmitData()
    {
        // The end check runs before each send; with likelihoodToEnd 0.5, a frame sends no message
        // half the time and one message a quarter of the time.
        for (bool end = GetEnd(); end == false; end = GetEnd()) {
            ChatEntry entry = new ChatEntry($"This is a test: {numMessagesSubmitted} {message}", user, Random.Range(0, rooms), MessageClass.Public, "");
            Debug.Log("Submitting Data");
            player.CmdSendChatEntry(entry);
            numMessagesSubmitted++;
        }
    }

    void Update()
    {
        if (gameState == null)
        {
            FindGameState();
            return;
        }

        if (player == null)
        {
            FindPlayer();
            return;
        }

        SubmitData();
    }
}
