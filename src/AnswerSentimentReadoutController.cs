/*
 * Shows one answer's sentiment, scope and rank, and keeps its child association tags in step with
 * a supplied list. Init sets the answer text once. Redraw refreshes the labels and sliders, then
 * matches tags by their text, destroying extra ones and creating missing ones. Adding or removing
 * a tag sends a command through the local player and sets a flag, so the parent layout is rebuilt
 * on the next Update.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class AnswerSentimentReadoutController : MonoBehaviour
{
    [Header("Variables")]
    public string answer;
    public float sentiment;
    public float scope;
    public float netSupport;
    bool rebuildNextFrame = false;

    [Header("References")]
    public GameObject associationPrefab;
    public TMP_Text t_answer, t_scope, t_sentiment, t_rank;
    public Slider s_scope, s_sentiment;
    public TMP_InputField association_input;
    public GameObject associationPane, addAssociationPane;

    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        if (rebuildNextFrame)
        {
            rebuildNextFrame = false;
            // The rebuild waits a frame and runs on the parent because Destroy only removes
            // objects at the end of the current frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform.parent.GetComponent<RectTransform>());
        }
    }

    public void Init(string answer)
    {
        this.answer = answer;
        t_answer.text = answer;
    }

    public void Redraw(float sentiment, float scope, float netSupport, int rank, List<string> associations)
    {
        this.sentiment = sentiment;
        this.scope = scope;

        // Scope is shown as a whole percent; for example 0.456 becomes "46%".
        t_scope.text = (scope*100f).ToString("F0") + "%";
        s_scope.value = scope;

        t_sentiment.text = sentiment.ToString("F2") + "";
        // The slider divides sentiment by 3, so a sentiment of 1.5 fills it halfway.
        s_sentiment.value = sentiment / 3f;
        t_rank.text = rank + ")";

        // Remove association tags that aren't included.
        List<string> existingAssociations = associationPane.transform.GetComponentsInChildren<AssociationController>().Where(o => associations.Contains(o.answer.text)).Select(o => o.answer.text).ToList();
        foreach (AssociationController a in associationPane.transform.GetComponentsInChildren<AssociationController>().Where(o => !associations.Contains(o.answer.text)).ToList())
        {
            Destroy(a.gameObject);
        }
        // Add association tags that are missing.
        foreach (string a in associations.Where(o => !existingAssociations.Contains(o)).ToList())
        {
            AssociationController newAssociation = Instantiate(associationPrefab, associationPane.transform).GetComponent<AssociationController>();
            newAssociation.Init(a, this);
            // Each new tag is marked for rebuild so its size is recalculated.
            LayoutRebuilder.MarkLayoutForRebuild(newAssociation.transform as RectTransform);
        }
    }

    public void DestroyAssociation(AssociationController a)
    {
        HyperChatController.instance.localPlayer.CmdRemoveAssociation(a.answer.text);
        Destroy(a.gameObject);
        rebuildNextFrame = true;
    }

    public void AddAssociation()
    {
        HyperChatController.instance.localPlayer.CmdAddAssociation(answer, association_input.text);
        association_input.text = "";
        rebuildNextFrame = true;
    }

    public void ToggleAssociations()
    {
        // Both panes are set to the inverse of the association pane's previous state, so they show
        // and hide together.
        addAssociationPane.gameObject.SetActive(!associationPane.gameObject.activeSelf);
        associationPane.gameObject.SetActive(!associationPane.gameObject.activeSelf);
        rebuildNextFrame = true;
    }
}
