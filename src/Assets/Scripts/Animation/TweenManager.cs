/*
 * Advances every playing tween from one persistent object. Each update phase has its own doubly
 * linked list of nodes, keyed by the integer value of UpdateType. Play pushes a tween onto the
 * head of its phase's list and returns the node. The tween hands that node back to Stop to unlink
 * it. Each Unity Update, LateUpdate and FixedUpdate call walks the matching list and steps each
 * tween by scaled or unscaled time. The instance is found or created lazily on the first Play.
 */
using System.Collections.Generic;
using UnityEngine;

public class TweenManager : MonoBehaviour
{
	public class TweenNode
	{
		public BaseTween tween;
		public BaseTween.UpdateType updateType;
		public TweenNode next;
		public TweenNode prev;
	}

	static TweenManager _instance;
	Dictionary<int, TweenNode> startNodes = new Dictionary<int, TweenNode>();

	/// <summary>
	/// Keeps the first TweenManager found, including inactive ones because FindObjectsOfTypeAll is
	/// used, and destroys the rest. If none exists it creates a named object, and DontDestroyOnLoad
	/// keeps it across scene loads.
	/// </summary>
	static void CreateInstance()
	{
		TweenManager[] instances = Resources.FindObjectsOfTypeAll<TweenManager>();
		if (instances.Length > 0)
		{
			foreach (TweenManager manager in instances)
			{
				if (_instance == null)
				{
					_instance = manager;
				}
				else
				{
					Destroy(manager.gameObject);
				}
			}
		}

		if (_instance == null)
		{
			_instance = new GameObject().AddComponent<TweenManager>();
			_instance.name = "TweenManager";
		}

		DontDestroyOnLoad(_instance.gameObject);
	}

	void Awake()
	{
		if (_instance != null & _instance != this)
		{
			Destroy(gameObject);
			return;
		}
	}

	void Update()
	{
		DoUpdate(BaseTween.UpdateType.Update, Time.deltaTime, Time.unscaledDeltaTime);
	}

	void FixedUpdate()
	{
		// Fixed steps use the fixed timestep, so tweens in this phase stay in step with physics.
		DoUpdate(BaseTween.UpdateType.FixedUpdate, Time.fixedDeltaTime, Time.fixedUnscaledDeltaTime);
	}

	void LateUpdate()
	{
		DoUpdate(BaseTween.UpdateType.LateUpdate, Time.deltaTime, Time.unscaledDeltaTime);
	}

	void DoUpdate(BaseTween.UpdateType updateType, float deltaTime, float unscaledDeltaTime)
	{
		TweenNode node;
		if (!startNodes.TryGetValue((int)updateType, out node))
		{
			return;
		}

		if (node == null)
		{
			return;
		}

		// A tween started during the walk is pushed at the head, which has already been passed, so
		// it first advances on the next call for this phase.
		TweenNode current = node;
		while (current != null)
		{
			TweenNode iterate = current;
			// Reading next before UpdateTween keeps the walk going even when the tween stops
			// itself and unlinks its node during the update.
			current = current.next;

			iterate.tween.UpdateTween(iterate.tween.ignoreTimeScale ? unscaledDeltaTime : deltaTime);
		}
	}

	void OnDestroy()
	{
		if (_instance != this)
		{
			return;
		}

		_instance = null;
	}

	/// <summary>
	/// Head insertion makes starting a tween constant time whatever the list length.
	/// </summary>
	public static TweenNode Play(BaseTween tween)
	{
		if (ReferenceEquals(_instance, null))
		{
			CreateInstance();
		}

		TweenNode node = new TweenNode();
		// Add at the head of the list
		TweenNode current;
		_instance.startNodes.TryGetValue((int)tween.updateType, out current);
		node.next = current;
		node.updateType = tween.updateType;
		node.tween = tween;

		// change head node
		if (current != null)
		{
			current.prev = node;
		}
		_instance.startNodes[(int)node.updateType] = node;

		return node;
	}

	public static void Stop(TweenNode node)
	{
		if (ReferenceEquals(_instance, null))
		{
			return;
		}

		// When the node is the head, the head moves to its successor; the node's own links are
		// left as they are and the caller drops it.
		if (node == _instance.startNodes[(int)node.updateType])
		{
			_instance.startNodes[(int)node.updateType] = node.next;
		}

		if (node.prev != null)
		{
			node.prev.next = node.next;
		}

		if (node.next != null)
		{
			node.next.prev = node.prev;
		}
	}
}
