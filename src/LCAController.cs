/*
 * Runs a networked poll in which users add candidate answers and pick one, and each answer's
 * support grows or leaks over time. Answers and user choices live in Mirror sync collections,
 * changed through commands. Each frame, TickLCA recomputes support, UpdateTiles matches the tile
 * objects to the answer list, and about four times a second BroadcastUpdate replaces every element
 * so the new values sync. Answers are matched by their text everywhere, so two answers with the
 * same text share one tile.
 */
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using TMPro;
using System.Linq;

[System.Serializable]
public class LCASettings
{
    /// <summary>
    /// Per-second fraction of cumulative support lost, applied in TickLCA.
    /// </summary>
    public float leakRate;
    /// <summary>
    /// Scales how fast an answer's current share of users adds to its cumulative support.
    /// </summary>
    public float accumulateRate;
    public bool singleSelect;
    public int maxNumAnswers;
}

[System.Serializable]
public class LCAAnswer
{
    public string answerText;
    public float cumulativeSupport;
    /// <summary>
    /// Fraction of counted users whose current choice is this answer, from 0 to 1.
    /// </summary>
    public float incrementalSupport;

    public LCAAnswer()
    {
        answerText = "NO ANSWER PROVIDED";
        cumulativeSupport = 0;
        incrementalSupport = 0;
    }

    public LCAAnswer(string s)
    {
        answerText = s;
        cumulativeSupport = 0;
        incrementalSupport = 0;
    }
}

public class LCAController : NetworkBehaviour
{
    [Header("References")]
    public LCASettings settings;

    [Header("References")]
    public AnswerTileController answerTilePrefab;
    public Transform answerContainer;
    public TMP_InputField inputBox;
    public GameObject controlsParent;
    public RectTransform scrollView;

    [Header("Server Variables")]
    public readonly SyncList<LCAAnswer> answerList = new SyncList<LCAAnswer>();
    /// <summary>
    /// Maps a user id to the text of that user's chosen answer; one entry per user, so each user
    /// backs at most one answer.
    /// </summary>
    public readonly SyncDictionary<int, string> userSupport = new SyncDictionary<int, string>();

    [Header("Local Variables")]
    public List<AnswerTileController> answers = new List<AnswerTileController>();
    /// <summary>
    /// Number of quarter-second broadcast ticks already sent.
    /// </summary>
    int lastCheckIn = 0;

    void OnEnable()
    {
        if (HyperChatController.instance.localUser.userType != UserType.Spectator)
        {
            CloseModControls();
        }
    }
    
    // Update is called once per frame
    void Update()
    {
        TickLCA();
        UpdateTiles();

        // Example: at 2.6 s, floor(10.4) = 10; when lastCheckIn lags, it catches up by one
        // broadcast per frame.
        if (Mathf.FloorToInt(Time.fixedTime * 4) > lastCheckIn)
        {
            lastCheckIn += 1;
            BroadcastUpdate();
        }
    }

    public override void OnStartClient()
    {
    }

    void BroadcastUpdate()
    {
        List<LCAAnswer> temp = answerList.ToList();
        for (int i = 0; i < temp.Count; i++)
        {
            // Replaces each element with a copy, because Mirror's SyncList detects element
            // assignment but not changes to fields inside an element.
            answerList[i] = new LCAAnswer(temp[i].answerText) { cumulativeSupport = temp[i].cumulativeSupport, incrementalSupport = temp[i].incrementalSupport };
        }
    }

    void UpdateTiles()
    {
        // Drops tiles whose answer text is no longer in the list.
        foreach (AnswerTileController tile in answers.Where(o => !answerList.Any(a => a.answerText == o.answer.answerText)).ToList())
        {
            answers.Remove(tile);
            Destroy(tile.gameObject);
        }
        // Adds a tile for each answer that has no tile yet.
        foreach (LCAAnswer a in answerList.Where(o => answers.Find(t => t.answer.answerText == o.answerText) == null).ToList())
        {
            AnswerTileController tile = Instantiate(answerTilePrefab, answerContainer);
            tile.Init(a, this);
            answers.Add(tile);
        }
        foreach (AnswerTileController tile in answers)
        {
            // Re-reads the answer because BroadcastUpdate swaps in new objects; the two steps
            // above ensure a match exists, and on duplicate text the first match wins.
            tile.answer = answerList.First(a => a.answerText == tile.answer.answerText);
            tile.SetSupport(tile.answer.cumulativeSupport, tile.answer.incrementalSupport);
        }
    }

    void TickLCA()
    {
        // Counts only choices from users still in userLookup, so choices left by departed users
        // stop counting.
        int totalUsers = userSupport.Where(o => GameStateInterface.instance.userLookup.Keys.Contains(o.Key)).Count();

        foreach (LCAAnswer a in answerList)
        {
            // Example: 3 of 4 counted users chose this answer, giving 0.75; with no counted users
            // it is 0, which avoids dividing by zero.
            a.incrementalSupport = totalUsers == 0 ? 0 : (userSupport.Where(o => GameStateInterface.instance.userLookup.Keys.Contains(o.Key) && o.Value == a.answerText).Count()/(float)totalUsers);
            // One Euler step of dC/dt = accumulateRate * share - leakRate * C; with accumulateRate
            // 1, leakRate 0.5 and share 0.75, C settles near 1.5.
            a.cumulativeSupport = a.cumulativeSupport + (Time.deltaTime * a.incrementalSupport * settings.accumulateRate) - ((Time.deltaTime * settings.leakRate * a.cumulativeSupport));
        }
    }

    [Command]
    public void CmdAddAnswer(string s)
    {
        // Checks the tile count held by the object running the command, against the same limit as
        // AddAnswer.
        if (answers.Count >= settings.maxNumAnswers)
        {
            Debug.LogError("Too many answers! Delete one to continue");
            return;
        }

        LCAAnswer a = new LCAAnswer(s);
        answerList.Add(a);
    }

    [Command]
    public void CmdDeleteAnswer (LCAAnswer a)
    {
        try
        {
            // First throws when no answer has this text, and the catch turns that into a log; only
            // the first answer with a matching text is removed.
            answerList.Remove(answerList.First(o => o.answerText == a.answerText));
        }
        catch
        {
            Debug.Log("Could not find answer in list");
            return;
        }
    }

    [Command]
    public void CmdUpdateAnswerChosen(int userID, LCAAnswer a)
    {
        // Overwrites the user's earlier choice.
        userSupport[userID] = a.answerText;
    }

    public void ToggleAnswer(AnswerTileController answerTile)
    {
        // In single-select mode, choosing an unselected tile clears every tile first; deselecting
        // sends nothing, so the user's recorded choice stays.
        if (settings.singleSelect && !answerTile.selected)
        {
            foreach (AnswerTileController next in answers)
            {
                next.ToggleSelected(false);
            }
        }
        answerTile.ToggleSelected(!answerTile.selected);
        if (answerTile.selected)
        {
            CmdUpdateAnswerChosen(HyperChatController.instance.localPlayer.connectionID, answerTile.answer);
        }
    }

    public void AddAnswer ()
    {
        if (answers.Count >= settings.maxNumAnswers)
        {
            // The limit message is shown in the input box itself, and no command is sent.
            inputBox.text = "Too many answers! Delete one to continue";
            return;
        }
        CmdAddAnswer(inputBox.text);
        inputBox.text = "";
    }

    void CloseModControls()
    {
        controlsParent.SetActive(false);
        // After the controls are hidden, sets the scroll view's bottom offset to zero and takes
        // its left offset from offsetMax.x.
        scrollView.offsetMin = new Vector2(scrollView.offsetMax.x, 0);
    }
}
