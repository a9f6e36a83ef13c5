using System;
using System.Collections.Generic;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif

public class TweenSet : MonoBehaviour
{
	public bool isShown { get; private set; }
	public event Action onHideComplete;
	public event Action onShowComplete;
	public List<GameObject> tweens = new List<GameObject>();

	[SerializeField]
	private bool disableOnHide;
	[SerializeField]
	private bool startShown;

	bool hasLoaded = false;
	List<BaseTween> tweenSet = null;

	public bool isPlaying
	{
		get
		{
			return activeTweens > 0;
		}
	}
	Action completeCallback = null;
	int activeTweens = 0;


	void Awake()
	{
		LoadTweens();

		if (!hasLoaded)
		{
			if (startShown)
			{
				ShowImmediate();
			}
			else
			{
				HideImmediate();
			}
		}
	}

	void LoadTweens()
	{
		if (tweenSet == null)
		{
			tweenSet = new List<BaseTween>();
			foreach (GameObject go in tweens)
			{
				tweenSet.AddRange(go.GetComponents<BaseTween>());
			}

			foreach (BaseTween tween in tweenSet)
			{
				if (tween.mode != TweenMode.Once)
				{
					continue;
				}
				tween.Stop();
				tween.Reset();
				tween.onTweenStart += Tween_onTweenStart;
				tween.onTweenStop += Tween_onTweenStop;
			}
		}
	}

	private void Tween_onTweenStop()
	{
		activeTweens--;
		if (activeTweens == 0)
		{
			FinishTween();
		}
	}

	private void Tween_onTweenStart()
	{
		activeTweens++; 
	}

	public void ShowImmediate()
	{
		hasLoaded = true;
		gameObject.SetActive(true);
		if (tweenSet == null)
		{
			LoadTweens();
		}
		isShown = true;
		foreach (BaseTween tween in tweenSet)
		{
			tween.Stop();
			tween.Reset(false);
		}

		FinishTween();
	}

	public void HideImmediate()
	{
		hasLoaded = true;
		gameObject.SetActive(true);
		if (tweenSet == null)
		{
			LoadTweens();
		}
		isShown = false;
		foreach (BaseTween tween in tweenSet)
		{
			tween.Stop();
			tween.Reset();
		}

		FinishTween();
	}

	public void Play()
	{
		HideImmediate();
		Show();
	}

	void FinishTween()
	{
		if (isShown && onShowComplete != null)
		{
			onShowComplete();
		}
		else if (!isShown && onHideComplete != null)
		{
			onHideComplete();
		}
		if (completeCallback != null)
		{
			Action callback = completeCallback;
			completeCallback = null;
			callback();
		}
		if (isPlaying)
		{
			return;
		}

		if (!isShown && disableOnHide)
		{
			gameObject.SetActive(false);
		}
	}

	public void SetShown(bool isShown, Action complete = null)
	{
		if (isShown)
		{
			Show(complete);
		}
		else
		{
			Hide(complete);
		}
	}

	public void SetShownImmediate(bool isShown)
	{
		if (isShown)
		{
			ShowImmediate();
		}
		else
		{
			HideImmediate();
		}
	}



	public void Show(Action complete = null)
	{
		hasLoaded = true;
		gameObject.SetActive(true);
		if (tweenSet == null)
		{
			LoadTweens();
		}

		isShown = true;
		if (tweenSet.Count == 0)
		{
			completeCallback = complete;
			FinishTween();
			return;
		}
		completeCallback = complete;
		foreach (BaseTween tween in tweenSet)
		{
			if (tween.isForward)
			{
				tween.Play();
			}
			else
			{
				tween.ReverseAndPlay();
			}
		}
	}

	public void Hide(Action complete = null)
	{
		hasLoaded = true;
		gameObject.SetActive(true);
		if (tweenSet == null)
		{
			LoadTweens();
		}

		isShown = false;

		if (tweenSet.Count == 0)
		{
			completeCallback = complete;
			FinishTween();
			return;
		}
		completeCallback = complete;
		foreach (BaseTween tween in tweenSet)
		{
			if (!tween.isForward)
			{
				tween.Play();
			}
			else
			{
				tween.ReverseAndPlay();
			}
		}
	}

	public void Toggle()
	{
		if (isShown)
		{
			Hide();
		}
		else
		{
			Show();
		}
	}
}
