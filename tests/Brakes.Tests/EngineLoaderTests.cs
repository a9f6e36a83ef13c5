using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Brakes.Tests
{
	// The loader and Instantiate, where the game's prefabs rest on them.
	public class EngineLoaderTests : EngineTest
	{
		[Fact]
		public void PrefabFieldReferringToChildPointsAtEachCopy()
		{
			Engine.resourcesPath = Path.Combine(AppContext.BaseDirectory, "Data", "Resources");
			var prefab = Resources.Load<GameObject>("Panel");
			Assert.Same(prefab, Resources.Load<GameObject>("Panel"));

			var first = UnityEngine.Object.Instantiate(prefab);
			var second = UnityEngine.Object.Instantiate(prefab);
			var firstSet = first.GetComponent<TweenSet>();
			var secondSet = second.GetComponent<TweenSet>();

			Assert.Same(first.transform.Find("Fade").gameObject, firstSet.tweens[0]);
			Assert.Same(second.transform.Find("Fade").gameObject, secondSet.tweens[0]);
			Assert.Same(prefab.transform.Find("Fade").gameObject, prefab.GetComponent<TweenSet>().tweens[0]);
			Assert.Equal(0.5f, secondSet.tweens[0].GetComponent<TweenGroupAlpha>().duration);
		}
	}
}
