/*
 * Moves the object from a start point to an end point over a timed run with smoothstep easing,
 * then fires the "disappear" trigger. Init must run before Send, because Send resets the timer
 * that Init creates.
 */
using UnityEngine;

public class MessageAnimator : MonoBehaviour
{
	public Vector2 startLoc;
	public Vector2 endLoc;

	public Animator animator;
	public Timer timer;

	bool animating;
	float t;

    // Start is called before the first frame update
    void Start()
    {
		Debug.Log("Added Message");
    }

    void Update()
    {
        if (animating)
		{
			t = timer.GetPercentComplete();
			t = Mathf.SmoothStep(0, 1, t);
			transform.position = (1-t) * startLoc + t * endLoc;
			
			// Mathf.SmoothStep clamps its input, so the eased value reaches exactly 1 once the
			// timer fraction reaches 1 or more.
			if (t == 1)
			{
				animating = false;
				animator.SetTrigger("disappear");
			}
		}
    }

	public void Init (Vector2 start, Vector2 end, float time)
	{
		Debug.Log(string.Format("Init message from {0} to {1}", start, end));	
		animator = GetComponent<Animator>();
		startLoc = start;
		endLoc = end;
		timer = new Timer(time);
		
		animator.SetTrigger("ready");
	}

	public void Send()
	{
		timer.Reset();
		animating = true;
	}

	public void Destroy ()
	{
		// Calls Object.Destroy through overload resolution, because the argument's type does not
		// match this parameterless method.
		Destroy(gameObject);
	}

	void OnDrawGizmosSelected()
	{
		Gizmos.DrawSphere(endLoc, 0.3f);
		Gizmos.DrawLine(startLoc, endLoc);
	}
}
