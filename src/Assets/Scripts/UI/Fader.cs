using System;
using UnityEngine;
using UnityEngine.UI;

// The black full-screen curtain between screens and scenes: FadeOut covers the screen, FadeIn uncovers
// it, each over a time and then calling back. It lives on its own object that outlasts scene loads and
// is made the first time it is asked for, so every scene can use it.
public class Fader : MonoBehaviour
{
	static Fader s_Instance;

	public static Fader instance
	{
		get
		{
			if (s_Instance == null)
				Create();
			return s_Instance;
		}
	}

	[SerializeField] CanvasGroup group;

	float from;
	float to;
	float duration;
	float elapsed;
	bool fading;
	bool unscaledTime;
	Action onDone;

	// The curtain's cover: 0 clear, 1 black.
	public float alpha { get { return group != null ? group.alpha : 0f; } }

	public bool isFading { get { return fading; } }

	static void Create()
	{
		// No Canvas of its own: CustomizationManager and GarageManager take FindObjectOfType<Canvas>() as their scene's.
		var root = new GameObject("Fader", typeof(RectTransform));

		var panel = new GameObject("Curtain", typeof(RectTransform));
		var rect = (RectTransform)panel.transform;
		rect.SetParent(root.transform, false);
		rect.anchorMin = Vector2.zero;
		rect.anchorMax = Vector2.one;
		rect.offsetMin = Vector2.zero;
		rect.offsetMax = Vector2.zero;
		var image = panel.AddComponent<Image>();
		image.color = Color.black;
		var curtain = panel.AddComponent<CanvasGroup>();
		curtain.alpha = 0f;
		curtain.blocksRaycasts = false;

		DontDestroyOnLoad(root);
		var fader = root.AddComponent<Fader>();
		fader.group = curtain;
		s_Instance = fader;
	}

	void Awake()
	{
		if (s_Instance == null)
			s_Instance = this;
		if (group == null)
			group = GetComponentInChildren<CanvasGroup>();
	}

	void OnDestroy()
	{
		if (s_Instance == this)
			s_Instance = null;
	}

	// Uncovers the screen over the given seconds (of real time when ignoreTimeScale), then calls back.
	public void FadeIn(float seconds, bool ignoreTimeScale, Action done = null)
	{
		Fade(0f, seconds, ignoreTimeScale, done);
	}

	// Covers the screen over the given seconds (of real time when ignoreTimeScale), then calls back.
	public void FadeOut(float seconds, bool ignoreTimeScale, Action done = null)
	{
		Fade(1f, seconds, ignoreTimeScale, done);
	}

	// A new fade takes over from one under way, from the cover reached so far.
	void Fade(float target, float seconds, bool ignoreTimeScale, Action done)
	{
		from = alpha;
		to = target;
		duration = Mathf.Max(0f, seconds);
		elapsed = 0f;
		unscaledTime = ignoreTimeScale;
		onDone = done;
		fading = true;
		if (group != null)
			group.blocksRaycasts = true;
		if (duration <= 0f)
			Finish();
	}

	void Update()
	{
		if (!fading)
			return;
		elapsed += unscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
		if (elapsed >= duration)
		{
			Finish();
			return;
		}
		if (group != null)
			group.alpha = Mathf.Lerp(from, to, elapsed / duration);
	}

	void Finish()
	{
		fading = false;
		if (group != null)
		{
			group.alpha = to;
			group.blocksRaycasts = to > 0f;
		}
		var done = onDone;
		onDone = null;
		if (done != null)
			done();
	}
}
