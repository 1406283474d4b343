/*
 * Shows one instruction object at a time and fires the Animator's show or hide trigger. Both calls
 * first deactivate every listed instruction, so at most one stays visible.
 */
using System.Collections.Generic;
using UnityEngine;

public class AnimationInstructionController : MonoBehaviour
{
    public Animator animator;
    public List<GameObject> instructions;

    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }

    public void TriggerNewInstruction(int id)
    {
        foreach (GameObject g in instructions)
        {
            g.SetActive(false);
        }
        // An id outside the list's range throws here, before the show trigger fires.
        instructions[id].SetActive(true);
        animator.SetTrigger("Show Instructions");
    }

    public void TriggerRemoveInstruction()
    {
        foreach (GameObject g in instructions)
        {
            g.SetActive(false);
        }
        animator.SetTrigger("Hide Instructions");
    }
}
