using UnityEngine;
using System.Collections.Generic;
#if UNITY_EDITOR
using UnityEditor;
#endif

public class TweenTrigger : MonoBehaviour
{
	List<BaseTween> tweens;

	public Transform[] tweenTargets;

	public float cooldown;
	float lastFireTime;

	void Awake()
	{
		tweens = new List<BaseTween>();
		foreach (Transform xForm in tweenTargets)
		{
			tweens.AddRange(xForm.GetComponents<BaseTween>());
		}
	}

	void OnCollisionEnter(Collision other)
	{
		Fire();
	}

	void OnTriggerEnter(Collider other)
	{
		Fire();
	}

	void Fire()
	{
		if (Time.time < lastFireTime + cooldown)
		{
			return;
		}

		lastFireTime = Time.time;

		foreach (BaseTween tween in tweens)
		{
			tween.ResetAndPlay(true);
		}
	}
}
