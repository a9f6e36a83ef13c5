using UnityEngine;

// One theme's tab in a garage's bookmark row: the set it stands for and the animator that shows it active.
public class BookmarkTab
{
	public int index;
	public bool locked;
	public Animator animator;

	public BookmarkTab(int index, bool locked, Animator animator)
	{
		this.index = index;
		this.locked = locked;
		this.animator = animator;
	}
}
