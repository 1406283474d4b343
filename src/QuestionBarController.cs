/*
 * Swaps the displayed question in two steps: SetNewQuestion stores the text and fires an animation
 * trigger, and ShowUpdatedQuestion writes it to the label later. Start must run first to find both
 * components.
 */
using UnityEngine;
using TMPro;

public class QuestionBarController : MonoBehaviour
{
    public string newQuestionText = "";
    TMP_Text qText;
    Animator animator;
    // Start is called before the first frame update
    void Start()
    {
        qText = GetComponentInChildren<TMP_Text>();
        animator = GetComponent<Animator>();
    }

    public void SetNewQuestion (Question newQuestion)
    {
        newQuestionText = newQuestion.text;
        animator.SetTrigger("ShowNewQuestion");
    }

    public void ShowUpdatedQuestion ()
    {
        qText.text = newQuestionText;
    }
}
