// Stand-in for Facebook's Graph API (graph.facebook.com), which the game reports installs and app activations
// to and could fetch profile pictures from. UnityWebRequest (and WWW over it) hands every request for the
// Graph's address to this class in process, so no run reaches Facebook. It keeps the activity it was sent
// and answers as the Graph would:
//   POST /[vN.N/]{app-id}/activities  with an event of MOBILE_APP_INSTALL or CUSTOM_APP_EVENTS (the latter with
//                                    custom_events, a JSON array)  -> 200 {"success":true}
//   GET  /[vN.N/]{user-id}/picture    -> the picture a test gave that user (SetPicture)
// and anything else, a missing or wrong parameter, or an unknown object -> a Graph error ({"error":{...}}).
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.Json;

public static class FacebookGraph
{
	/// <summary>One report posted to an app's activities edge: the app id and the form's fields.</summary>
	public sealed class Activity
	{
		public string appId;
		public Dictionary<string, string> fields;
	}

	internal sealed class Reply
	{
		public int code;
		public string reason;
		public string contentType;
		public byte[] body;
	}

	public const string Host = "graph.facebook.com";

	static readonly object gate = new object();
	static readonly List<Activity> activities = new List<Activity>();
	static readonly Dictionary<string, byte[]> pictures = new Dictionary<string, byte[]>();

	/// <summary>The activity reported so far, oldest first (a copy).</summary>
	public static List<Activity> activity
	{
		get
		{
			lock (gate)
				return new List<Activity>(activities);
		}
	}

	/// <summary>Gives a user a profile picture (PNG or JPEG bytes), as the Graph would answer for /{id}/picture.</summary>
	public static void SetPicture(string userId, byte[] image)
	{
		lock (gate)
			pictures[userId] = (byte[])image.Clone();
	}

	/// <summary>Forgets the activity and the pictures.</summary>
	public static void Reset()
	{
		lock (gate)
		{
			activities.Clear();
			pictures.Clear();
		}
	}

	internal static bool Serves(Uri uri)
	{
		return string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase);
	}

	// Called on the web request's worker thread.
	internal static Reply Answer(string method, Uri uri, string contentType, byte[] body)
	{
		var path = new List<string>(uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
		if (path.Count > 0 && path[0].Length > 1 && path[0][0] == 'v' && char.IsDigit(path[0][1]))
			path.RemoveAt(0);
		var verb = method.ToUpperInvariant();
		if (path.Count == 2 && path[1] == "activities" && verb == "POST")
			return PostActivity(path[0], uri, contentType, body);
		if (path.Count == 2 && path[1] == "picture" && verb == "GET")
			return GetPicture(path[0]);
		return Error(400, "Unsupported " + method.ToLowerInvariant() + " request. Please read the Graph API documentation at https://developers.facebook.com/docs/graph-api", "GraphMethodException", 100);
	}

	static Reply PostActivity(string appId, Uri uri, string contentType, byte[] body)
	{
		if (!IsId(appId))
			return Error(400, "Unsupported post request. Object with ID '" + appId + "' does not exist, cannot be loaded due to missing permissions, or does not support this operation.", "GraphMethodException", 100);
		var fields = ParseForm(uri.Query.TrimStart('?'));
		if (body != null && (contentType == null || contentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase)))
			foreach (var field in ParseForm(Encoding.UTF8.GetString(body)))
				fields[field.Key] = field.Value;
		string ev;
		if (!fields.TryGetValue("event", out ev))
			return Error(400, "(#100) The parameter event is required", "OAuthException", 100);
		if (ev != "MOBILE_APP_INSTALL" && ev != "CUSTOM_APP_EVENTS")
			return Error(400, "(#100) Param event must be one of {MOBILE_APP_INSTALL, CUSTOM_APP_EVENTS}", "OAuthException", 100);
		if (ev == "CUSTOM_APP_EVENTS" && !IsJsonArray(fields, "custom_events"))
			return Error(400, "(#100) Param custom_events must be an array", "OAuthException", 100);
		lock (gate)
			activities.Add(new Activity { appId = appId, fields = fields });
		return Json(200, "OK", "{\"success\":true}");
	}

	static Reply GetPicture(string userId)
	{
		byte[] image;
		lock (gate)
			pictures.TryGetValue(userId, out image);
		if (image == null)
			return Error(404, "(#803) Some of the aliases you requested do not exist: " + userId, "OAuthException", 803);
		bool png = image.Length > 0 && image[0] == 0x89;
		return new Reply { code = 200, reason = "OK", contentType = png ? "image/png" : "image/jpeg", body = (byte[])image.Clone() };
	}

	static bool IsId(string id)
	{
		if (id.Length == 0)
			return false;
		foreach (var c in id)
			if (c < '0' || c > '9')
				return false;
		return true;
	}

	static bool IsJsonArray(Dictionary<string, string> fields, string name)
	{
		string value;
		if (!fields.TryGetValue(name, out value))
			return false;
		try
		{
			using (var doc = JsonDocument.Parse(value))
				return doc.RootElement.ValueKind == JsonValueKind.Array;
		}
		catch (JsonException)
		{
			return false;
		}
	}

	static Dictionary<string, string> ParseForm(string form)
	{
		var fields = new Dictionary<string, string>();
		foreach (var pair in form.Split('&'))
		{
			if (pair.Length == 0)
				continue;
			int eq = pair.IndexOf('=');
			var name = WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
			fields[name] = eq < 0 ? "" : WebUtility.UrlDecode(pair.Substring(eq + 1));
		}
		return fields;
	}

	static Reply Error(int code, string message, string type, int errorCode)
	{
		var error = new Dictionary<string, object> { { "message", message }, { "type", type }, { "code", errorCode }, { "fbtrace_id", "standin" } };
		return Json(code, code == 404 ? "Not Found" : "Bad Request", JsonSerializer.Serialize(new Dictionary<string, object> { { "error", error } }));
	}

	static Reply Json(int code, string reason, string json)
	{
		return new Reply { code = code, reason = reason, contentType = "application/json; charset=UTF-8", body = Encoding.UTF8.GetBytes(json) };
	}
}
