using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

#if UNITY_EDITOR
using UnityEditor;
#endif


public abstract class BaseTween : MonoBehaviour
{

	protected abstract void Apply(float value);

	public bool ignoreTimeScale = false;
	public UnityEvent onBegin = new UnityEvent();
	public UnityEvent onEnd = new UnityEvent();
	public TweenMode mode = TweenMode.Once;
	public enum UpdateType
	{
		Update = 1,
		LateUpdate = 2,
		FixedUpdate = 3
	}
	public UpdateType updateType = UpdateType.Update;
	public float duration = 1;
	public bool playOnAwake = true;
	public bool resetOnDisable = true;
	public AnimationCurve curve = AnimationCurve.Linear(0, 0, 1, 1);
	float time = 0;
	[Range(0, 1)]
	public float startTime = 0;
	public bool randomStart = false;
	bool isInit = false;
	TweenManager.TweenNode tweenNode;
	public event Action onTweenStart;

	public event Action onTweenStop;
	bool _isPlaying = false;
	public bool isPlaying
	{
		get
		{
			return _isPlaying;
		}
	}
	bool _isForward = true;
	public bool isForward
	{
		get
		{
			return _isForward;
		}
	}
	public float progress
	{
		get
		{
			if (duration <= 0)
			{
				return 0;
			}

			return time / duration;
		}
	}
	public bool isAtEnd
	{
		get
		{
			return time == duration;
		}
	}
	public bool isAtBeginning
	{
		get
		{
			return time == 0;
		}
	}
	public bool isComplete
	{
		get
		{
			return (isAtEnd && _isForward) ||
				(isAtBeginning && !_isForward);
		}
	}

	void Init()
	{
		if (isInit)
		{
			return;
		}
		isInit = true;

		_isPlaying = false;
		_isForward = true;
		playNextEnable = playOnAwake;

		OnInit();
		UpdateTime();
	}

	protected virtual void OnInit()
	{
	}

	public void UpdateTween(float deltaTime)
	{
		if (!isInit)
		{
			Init();
		}

		UpdateTime(deltaTime);
	}

	public void SetProgress(float progress)
	{
		if (!isInit)
		{
			Init();
		}

		Apply(curve.Evaluate(progress));
	}

	void UpdateTime(float deltaTime = 0)
	{
		if (!isInit)
		{
			return;
		}
		if (duration <= 0)
		{
			return;
		}

		if (!_isForward)
		{
			deltaTime = -deltaTime;
		}

		time += deltaTime;

		bool atEnd = false;
		if ((_isForward && time >= duration) || (!_isForward && time <= 0))
		{
			if (_isForward)
			{
				onEnd.Invoke();
			}
			else
			{
				onBegin.Invoke();
			}
			atEnd = true;
		}

		if (atEnd)
		{
			switch (mode)
			{
				case TweenMode.Once:
					time = _isForward ? duration : 0;
					Stop();

					break;
				case TweenMode.Loop:
					time = _isForward ? time % duration : duration + time % duration;

					break;
				case TweenMode.PingPong:
					time = time % duration;

					// Reset target progress
					if (_isForward)
					{
						time = duration - time;
					}
					else
					{
						time = -time;
					}

					// Play in reverse
					ReverseAndPlay();

					break;
			}
		}

		float progress = curve.Evaluate(time / duration);
		Apply(progress);
	}

	bool playNextEnable = true;
	public void Play()
	{
		if (!isInit)
		{
			Init();
		}
		if (!base.gameObject.activeInHierarchy)
		{
			playNextEnable = true;
			return;
		}
		if (_isPlaying)
		{
			return;
		}

		if (randomStart)
		{
			time = UnityEngine.Random.Range(0, duration);
		}
		else
		{
			time = isForward ? startTime * duration : duration;
		}

		_isPlaying = true;
		tweenNode = TweenManager.Play(this);

		if (onTweenStart != null)
		{
			onTweenStart();
		}

		if (time == 0)
		{
			onBegin.Invoke();
		}
		else if (time == duration)
		{
			onEnd.Invoke();
		}
		UpdateTime();
	}

	public void Stop()
	{
		if (!isInit)
		{
			Init();
		}
		if (!base.gameObject.activeInHierarchy)
		{
			playNextEnable = false;
		}
		if (!_isPlaying)
		{
			return;
		}

		_isPlaying = false;
		TweenManager.Stop(tweenNode);
		tweenNode = null;

		if (onTweenStop != null)
		{
			onTweenStop();
		}
	}

	public void ReverseAndPlay()
	{
		// Reverse direction
		_isForward = !_isForward;

		// Play if stopped
		Play();
	}

	public void Reset(bool beginning = true)
	{
		if (!isInit)
		{
			Init();
		}

		if (beginning)
		{
			time = startTime * duration;
			_isForward = true;
		}
		else
		{
			time = duration;
			_isForward = false;
		}

		UpdateTime();
	}

	public void ResetAndPlay(bool beginning = true)
	{
		Reset(beginning);
		Play();
	}

	void OnEnable()
	{
		if (!isInit)
		{
			Init();
		}

		if (playNextEnable)
		{
			Play();
		}
	}

	void OnDisable()
	{
		if (_isPlaying)
		{
			Stop();
		}

		if (resetOnDisable)
		{
			Reset();
			playNextEnable = playOnAwake;
		}
		else
		{
			playNextEnable = false;
		}
	}

	void OnDestroy()
	{
		if (tweenNode != null)
		{
			TweenManager.Stop(tweenNode);
		}
	}
}
