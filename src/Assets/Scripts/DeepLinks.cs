using System;
using System.Collections.Generic;

// Deep links: an action name ("vehicle", "costume", "replay", ...) with a path and arguments, run by
// the handler registered for that action. A link whose action has no handler yet is kept until one
// is registered.
public static class DeepLinks
{
	class Link
	{
		public string action;
		public string path;
		public Dictionary<string, object> args;
	}

	static readonly Dictionary<string, Action<string, Dictionary<string, object>>> handlers =
		new Dictionary<string, Action<string, Dictionary<string, object>>>();

	static readonly List<Link> pending = new List<Link>();

	// Registers (or replaces) the handler of an action; links waiting for it run now.
	public static void RegisterDeeplinkHandler(string action, Action<string, Dictionary<string, object>> handler)
	{
		if (string.IsNullOrEmpty(action) || handler == null)
			return;
		handlers[action] = handler;
		DoDeepPendingDeeplinks();
	}

	// Runs a link now if its action has a handler, else keeps it. True when it ran.
	public static bool ExecuteDeeplink(string action, string path, Dictionary<string, object> args)
	{
		if (string.IsNullOrEmpty(action))
			return false;
		var link = new Link
		{
			action = action,
			path = path ?? string.Empty,
			args = args ?? new Dictionary<string, object>(),
		};
		if (Run(link))
			return true;
		pending.Add(link);
		UnityEngine.Debug.Log("DeepLinks: no handler for '" + action + "' yet, link kept");
		return false;
	}

	// Runs the kept links whose action has a handler by now.
	public static void DoDeepPendingDeeplinks()
	{
		if (pending.Count == 0)
			return;
		var waiting = pending.ToArray();
		pending.Clear();
		foreach (var link in waiting)
		{
			if (!Run(link))
				pending.Add(link);
		}
	}

	static bool Run(Link link)
	{
		Action<string, Dictionary<string, object>> handler;
		if (!handlers.TryGetValue(link.action, out handler))
			return false;
		handler(link.path, link.args);
		return true;
	}
}
