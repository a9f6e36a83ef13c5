/*
 * Exercises AutoPool's two pools on real Text objects. One pool copies a template under a list
 * parent and hands released copies back out. The other fills itself up to whatever index is read.
 * Each test builds its template with Template, drives the pool, and checks parents, activation,
 * identity and which copies went through the init callback.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Brakes.Tests
{
	// The pools of AutoPool.cs, on real objects copied from a template.
	public class AutoPoolTests : EngineTest
	{
		static Text Template(string name, Transform parent)
		{
			// The template's text is set to "template" so that a copy left untouched by an init
			// callback can be told apart from one the callback changed.
			var go = new GameObject(name, typeof(RectTransform));
			go.transform.SetParent(parent, false);
			var text = go.AddComponent<Text>();
			text.text = "template";
			return text;
		}

		[Fact]
		public void DynamicPoolMakesCopiesAndReusesReleasedOnes()
		{
			var list = new GameObject("List", typeof(RectTransform)).transform;
			var elsewhere = new GameObject("Elsewhere").transform;
			var pool = new DynamicPool<Text>(Template("Row", null), list);
			var born = new List<Text>();

			// The callback runs only when a copy is made, so reusing a released copy later leaves
			// born at two and keeps its "first" text.
			var first = pool.Get(t => { born.Add(t); t.text = "first"; });
			var second = pool.Get(t => born.Add(t));
			Assert.NotSame(first, second);
			Assert.Equal(new[] { first, second }, born);
			Assert.Same(list, first.transform.parent);
			Assert.Equal("first", first.text);
			Assert.Equal("template", second.text);
			Assert.True(second.gameObject.activeInHierarchy);

			// Moving the row away before Release shows that Release puts it back under the list as
			// well as deactivating it.
			first.transform.SetParent(elsewhere, false);
			pool.Release(first);
			Assert.False(first.gameObject.activeSelf);
			Assert.Same(list, first.transform.parent);

			var again = pool.Get(t => born.Add(t));
			Assert.Same(first, again);
			Assert.Equal("first", again.text);
			Assert.Equal(2, born.Count);
			// The template was made with no parent, so the list holds only the two copies.
			Assert.Equal(2, list.childCount);
		}

		[Fact]
		public void DynamicIndexedPoolGrowsToTheIndexAsked()
		{
			var bars = new GameObject("Bars", typeof(RectTransform)).transform;
			var template = Template("Bar", bars);
			var pool = new DynamicIndexedPool<Text>(template);
			// Building the pool hides the template itself, so only copies show.
			Assert.False(template.gameObject.activeSelf);

			// Reading index 2 on an empty pool makes three copies, for indices 0, 1 and 2.
			var third = pool[2];
			Assert.Equal(3, pool.Count);
			Assert.Same(third, pool[2]);
			Assert.Same(bars, third.transform.parent);
			Assert.True(pool[0].gameObject.activeInHierarchy);
			Assert.NotSame(pool[0], pool[1]);
			Assert.Equal("template", pool[1].text);

			// From prebuilt items: those come first, then copies of the first go under the given parent.
			var other = new GameObject("Other").transform;
			var built = new[] { Template("A", bars), Template("B", bars) };
			var prebuilt = new DynamicIndexedPool<Text>(built, other);
			Assert.Same(built[1], prebuilt[1]);
			var extra = prebuilt[2];
			Assert.Same(other, extra.transform.parent);
			Assert.True(extra.gameObject.activeInHierarchy);
			Assert.Equal(3, prebuilt.Count);
		}
	}
}
