// Stand-in for Unity's coroutines and yield instructions: a coroutine steps until it yields,
// and Engine resumes it when what it waits for is over (a frame, seconds, the end of the frame,
// another coroutine, a nested IEnumerator, a CustomYieldInstruction or an AsyncOperation).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class YieldInstruction { }

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	public sealed class WaitForEndOfFrame : YieldInstruction { }

	public sealed class WaitForFixedUpdate : YieldInstruction { }

	public abstract class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }
		public object Current { get { return null; } }
		public bool MoveNext() { return keepWaiting; }
		public virtual void Reset() { }
	}

	public class WaitForSecondsRealtime : CustomYieldInstruction
	{
		float waitUntil = -1f;
		public float waitTime { get; set; }

		public WaitForSecondsRealtime(float time) { waitTime = time; }

		public override bool keepWaiting
		{
			get
			{
				if (waitUntil < 0f)
					waitUntil = Time.realtimeSinceStartup + waitTime;
				bool wait = Time.realtimeSinceStartup < waitUntil;
				if (!wait)
					Reset();
				return wait;
			}
		}

		public override void Reset() { waitUntil = -1f; }
	}

	public sealed class WaitUntil : CustomYieldInstruction
	{
		readonly Func<bool> predicate;
		public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
		public override bool keepWaiting { get { return !predicate(); } }
	}

	public sealed class WaitWhile : CustomYieldInstruction
	{
		readonly Func<bool> predicate;
		public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
		public override bool keepWaiting { get { return predicate(); } }
	}

	public class AsyncOperation : YieldInstruction
	{
		internal Func<bool> doneCheck;
		bool finished;
		public bool allowSceneActivation { get; set; } = true;
		public int priority { get; set; }
		public event Action<AsyncOperation> completed;

		public bool isDone
		{
			get
			{
				if (!finished && doneCheck != null && doneCheck())
					Finish();
				return finished;
			}
		}

		/// <summary>
		/// Progress jumps from 0 to 1 here, whereas Unity reports fractions as a load goes on.
		/// </summary>
		public virtual float progress { get { return isDone ? 1f : 0f; } }

		internal void Finish()
		{
			if (finished)
				return;
			finished = true;
			completed?.Invoke(this);
		}
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal readonly MonoBehaviour owner;
		internal readonly IEnumerator routine;
		internal readonly string methodName;
		readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		object waitingFor;
		float resumeAt;
		internal bool done;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine)
		{
			this.owner = owner;
			this.routine = routine;
			methodName = routine.GetType().Name;
			int lt = methodName.IndexOf('<'), gt = methodName.IndexOf('>');
			if (lt >= 0 && gt > lt)
				methodName = methodName.Substring(lt + 1, gt - lt - 1);
			stack.Push(routine);
		}

		internal void Stop()
		{
			done = true;
			stack.Clear();
		}

		// Whether what the coroutine waits for is over, in the given phase of the frame.
		internal bool Ready(bool endOfFrame)
		{
			if (done)
				return false;
			var w = waitingFor;
			if (w is WaitForEndOfFrame)
				return endOfFrame;
			if (endOfFrame)
				return false;
			// WaitForFixedUpdate resumes like a null yield, in the coroutine pass after Update,
			// whereas Unity resumes it right after FixedUpdate.
			if (w == null || w is WaitForFixedUpdate)
				return true;
			if (w is WaitForSeconds)
				return Time.time >= resumeAt;
			if (w is Coroutine c)
				return c.done;
			if (w is AsyncOperation op)
				return op.isDone;
			if (w is CustomYieldInstruction custom)
				return !custom.keepWaiting;
			return true;
		}

		internal void Step()
		{
			while (!done)
			{
				if (stack.Count == 0)
				{
					done = true;
					return;
				}
				var current = stack.Peek();
				bool more;
				try
				{
					more = current.MoveNext();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					Stop();
					return;
				}
				if (done)
					return;
				if (!more)
				{
					stack.Pop();
					continue;
				}
				var value = current.Current;
				if (value is IEnumerator nested && !(value is CustomYieldInstruction))
				{
					stack.Push(nested);
					continue;
				}
				waitingFor = value;
				if (value is WaitForSeconds wait)
					resumeAt = Time.time + wait.seconds;
				return;
			}
		}
	}
}
