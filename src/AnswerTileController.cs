/*
 * A clickable tile for one answer that tracks whether it is selected, shows two stacked support
 * bars and reveals a delete button on hover. Clicks and deletes are passed to the owning
 * controller given in Init, so Init must run before any mouse event reaches the tile.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;

public class AnswerTileController : MonoBehaviour
{
    // Logic variables
    public bool selected = false;
    public LCAAnswer answer;

    [Header("Settings")]
    public Color selectedColor;

    [Header("References")]
    public TMP_Text answerText;
    public Image upvotedIndicator, background;
    public Slider cumulativeSupportSlider, incrementalSupportSlider;
    public Button deleteButton;

    private LCAController parentController;

    void Update()
    {

    }

    public void SetSupport(float cumulative, float incremental)
    {
        cumulativeSupportSlider.value = cumulative;
        // The incremental bar is set to the running sum, so cumulative 0.3 and incremental 0.2 put
        // it at 0.5 while the cumulative bar sits at 0.3.
        incrementalSupportSlider.value = (cumulative + incremental);
    }

    public void Init(LCAAnswer answer, LCAController parentController)
    {
        ToggleSelected(false);

        this.answer = answer;
        answerText.text = answer.answerText;
        this.parentController = parentController;
        ToggleDeleteButton(false);
        SetSupport(0f, 0f);

    }

    public string GetAnswer()
    {
        return answerText.text;
    }

    public void ToggleSelected(bool selected)
    {
        this.selected = selected;
        background.color = selected ? selectedColor : Color.white;
        upvotedIndicator.enabled = selected;
    }

    public void Delete()
    {
        parentController.CmdDeleteAnswer(answer);
    }

    private void OnMouseDown()
    {
        Debug.Log("MOUSEDOWN");
        parentController.ToggleAnswer(this);
    }

    public void ToggleDeleteButton(bool toggle)
    {
        deleteButton.image.enabled = toggle;
        // Turning off both the image and the component hides the button and also stops it from
        // being clicked.
        deleteButton.enabled = toggle;
    }

    private void OnMouseEnter()
    {
        ToggleDeleteButton(true);
    }

    private void OnMouseExit()
    {
        ToggleDeleteButton(false);
    }
}
