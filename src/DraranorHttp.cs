/*
 * Runs an HttpWebRequest asynchronously and hands the result back on Unity's main thread. Every
 * Request overload builds a request and ends in the HttpWebRequest overload. That overload adds
 * the user agent and language headers, starts the body upload or the response read on
 * worker-thread callbacks, and starts a coroutine on Global.instance. The callbacks fill response,
 * errorMessage, webException, text or bytes and then set a ManualResetEvent. The coroutine polls
 * that event each frame, aborts after timeout seconds, then calls onResponse and closes the
 * response.
 */
using UnityEngine;
using System.IO;
using System.Net;
using System.Threading;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Globalization;
using MiniJSON;

public class DraranorHttp
{
	HttpWebRequest request;
	/// <summary>
	/// Request body, kept until RequestStreamCallback writes it and then cleared.
	/// </summary>
	byte[] data;
	/// <summary>
	/// Set on success, or to the error response on a protocol error. It is closed right after
	/// onResponse returns, so handlers must read it inside onResponse.
	/// </summary>
	public HttpWebResponse response;
	/// <summary>
	/// Status of a caught WebException; it stays at the default Success when none occurs.
	/// </summary>
	public WebExceptionStatus webException;
	public string errorMessage;
	public byte[] bytes;
	public string text;

	/// <summary>
	/// Set by the worker-thread callbacks; the coroutine polls it, then closes it and nulls it.
	/// </summary>
	EventWaitHandle completeEvent;

	/// <summary>
	/// Seconds of unscaled time; the coroutine reads it every frame, so a value assigned after
	/// Request returns still applies.
	/// </summary>
	public int timeout = DEFAULT_TIMEOUT;

	public Action<DraranorHttp> onResponse;

	const int DEFAULT_TIMEOUT = 20;

	public DraranorHttp()
	{
	}

	/// <summary>
	/// Built on first use and cached for all later requests.
	/// </summary>
	static string userAgent_ = null;
	static string userAgent
	{
		get
		{
			if (string.IsNullOrEmpty(userAgent_))
				userAgent_ = GenerateUserAgentString();
			return userAgent_;
		}
	}

    static string GenerateUserAgentString()
    {
		// Spaces are stripped, so product "My Game" at version 1.2 on iPhone gives "MyGame/1.2
		// (iOS)".
		string productName = Application.productName.Replace(" ", String.Empty);
		string platform = Application.platform == RuntimePlatform.IPhonePlayer ?
			"iOS" : Application.platform.ToString();
		return string.Format("{0}/{1} ({2})", productName, Application.version, platform);
    }

	/// <summary>
	/// The "r" format writes the value as is and labels it GMT, so Local times are converted first;
	/// Unspecified values are treated as UTC already.
	/// </summary>
	public static string DateString(System.DateTime dateTime)
	{
		if (dateTime.Kind == DateTimeKind.Local)
			dateTime = dateTime.ToUniversalTime();
		return dateTime.ToString("r");
	}

	/// <summary>
	/// Reads the same RFC1123 form and returns a UTC value.
	/// </summary>
	public static bool TryParseDate(string dateString, out System.DateTime result)
	{
		var provider = System.Globalization.CultureInfo.InvariantCulture;
		return System.DateTime.TryParseExact(dateString, "r", provider,
			DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
			out result);
	}

	static void AttachHeaders(HttpWebRequest request)
	{
		request.UserAgent = userAgent;
		request.Headers.Add("Accept-Language", Translation.Language);
	}

	/// <summary>
	/// The string is UTF-8 encoded and defaults to text/plain; a null content throws from GetBytes.
	/// </summary>
	public static DraranorHttp Request(string method, string uri, string content, string contentType = null)
	{
		return Request(method, uri,
			System.Text.Encoding.UTF8.GetBytes(content),
			contentType != null ? contentType : "text/plain");
	}

	public static DraranorHttp Request(string method, string uri, byte[] content = null, string contentType = null)
	{
		var request = System.Net.WebRequest.Create(uri) as HttpWebRequest;
		request.Method = method;
		return Request(request, content, contentType);
	}

	public static DraranorHttp Request(string method, string uri, Dictionary<string, string> headers)
	{
		var request = System.Net.WebRequest.Create(uri) as HttpWebRequest;
		request.Method = method;
		foreach (var pair in headers)
			request.Headers.Add(pair.Key, pair.Value);
		return Request(request);
	}

	// json must be one of
	// 1) a string uri
	// 2) Dictionary<string, object> request
	//    keys "uri", "method", "referer" and "contentType" values must be strings
	//    key "headers" values can be any value and are converted to strings
	//    with ToString
	//    key "body" value can be a string or any value serialized to JSON
	public static DraranorHttp Request(object json, byte[] content = null, string contentType = null)
	{
		HttpWebRequest request = null;
		var timeout = DEFAULT_TIMEOUT;
		// The type check is exact. A string uri gives GET without content and POST with it.
		if (json.GetType() == typeof(string))
		{
			request = System.Net.WebRequest.Create(json as string) as HttpWebRequest;
			request.Method = content == null ? "GET" : "POST";
		}
		else if (json.GetType() == typeof(Dictionary<string, object>))
		{
			var request_json = json as Dictionary<string, object>;
			// "uri" is required; if the key is missing, KeyNotFoundException is thrown.
			request = System.Net.WebRequest.Create(request_json["uri"] as string) as HttpWebRequest;

			object obj;
			if (request_json.TryGetValue("headers", out obj))
				foreach (var pair in obj as Dictionary<string, object>)
					request.Headers.Add(pair.Key, pair.Value.ToString());
			if (request_json.TryGetValue("referer", out obj))
				request.Referer = obj as string;
			// The values are unboxed with (int), so they must be boxed ints. Range 100 with
			// rangeEnd 199 asks for bytes 100 to 199; range 100 alone asks for 100 to the end.
			if (request_json.TryGetValue("range", out obj))
			{
				var range = (int)obj;
				if (request_json.TryGetValue("rangeEnd", out obj))
					request.AddRange(range, (int)obj);
				else
					request.AddRange(range);
			}
			// The dictionary's contentType overrides the argument and is read before "body", so a
			// body only supplies a type when none is set yet.
			if (request_json.TryGetValue("contentType", out obj))
				contentType = obj as string;

			if (request_json.TryGetValue("body", out obj))
			{
				if (obj.GetType() == typeof(string))
				{
					content = System.Text.Encoding.UTF8.GetBytes(obj as string);
					if (string.IsNullOrEmpty(contentType))
						contentType = "text/plain";
				}
				else
				{
					content = System.Text.Encoding.UTF8.GetBytes(Json.Serialize(obj));
					if (string.IsNullOrEmpty(contentType))
						contentType = "application/json";
				}
			}

			if (request_json.TryGetValue("method", out obj))
			{
				request.Method = obj as string;
				// HttpWebRequest refuses a body for GET, so an explicit GET drops any content.
				if (request.Method == "GET")
					content = null;
			}
			else
			{
				request.Method = content == null ? "GET" : "POST";
			}

			if (request_json.TryGetValue("timeout", out obj))
				timeout = (int)obj;
		}
		// Any other json type leaves request null.
		if (request == null)
			throw new InvalidOperationException();
		var http = Request(request, content, contentType);
		// The coroutine is already running, but it reads timeout each frame, so this value still
		// takes effect.
		http.timeout = timeout;
		return http;
	}

	/// <summary>
	/// With data, the body is uploaded first and RequestStreamCallback then asks for the response;
	/// without data, the response is requested directly.
	/// </summary>
	public static DraranorHttp Request(HttpWebRequest request, byte[] data = null, string contentType = null)
	{
		DraranorHttpCert.Init();
		AttachHeaders(request);
		var http = new DraranorHttp();
		http.request = request;
		http.completeEvent = new ManualResetEvent(false);
		if (data != null)
		{
			http.data = data;
			request.ContentLength = data.Length;
			// Falls back to application/binary when no type is given.
			request.ContentType = contentType != null ? contentType : "application/binary";
			request.BeginGetRequestStream(new AsyncCallback(RequestStreamCallback), http);
		}
		else
		{
			request.BeginGetResponse(new AsyncCallback(ResponseCallback), http);
		}
		Global.instance.StartCoroutine(http.WaitForCompletion());
		return http;
	}

	public void Abort()
	{
		request.Abort();
	}

	IEnumerator WaitForCompletion()
	{
		var startTime = Time.unscaledTime;
		// WaitOne(0) only polls, so the main thread never blocks.
		while (!completeEvent.WaitOne(0))
		{
			if (Time.unscaledTime - startTime > timeout)
			{
				// Abort repeats every frame until a callback sets the event; the aborted call
				// fails with a WebException, and that ends the loop.
				request.Abort();
			}
			yield return null;
		}
		completeEvent.Close();
		completeEvent = null;
		if (onResponse != null)
		{
			// Handler exceptions are logged, so the response below is still closed.
			try
			{
				onResponse(this);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}
		// Close after onResponse because sometimes wraps the response in a stream
		if (response != null)
			response.Close();
	}

	static void RequestStreamCallback(IAsyncResult asyncResult)
	{
		var http = asyncResult.AsyncState as DraranorHttp;
		try
		{
			// Runs on a worker thread. Any failure records the message and signals completion
			// without ever requesting a response.
			using (var stream = http.request.EndGetRequestStream(asyncResult))
			{
				stream.Write(http.data, 0, http.data.Length);
				stream.Close();
				http.data = null;
			}
			http.request.BeginGetResponse(new AsyncCallback(ResponseCallback), http);
		}
		catch (Exception e)
		{
			http.errorMessage = e.Message;
			http.completeEvent.Set();
		}
	}

	static void ResponseCallback(IAsyncResult asyncResult)
	{
		var http = asyncResult.AsyncState as DraranorHttp;
		HttpWebResponse webResponse = null;
		try
		{
			// A non-success HTTP status throws a WebException with ProtocolError. Its response is
			// kept, but webResponse stays null, so that body is never read into text or bytes.
			webResponse = http.request.EndGetResponse(asyncResult) as HttpWebResponse;
			http.response = webResponse;
		}
		catch (WebException e)
		{
			http.errorMessage = e.Message;
			http.webException = e.Status;
			if (e.Status == WebExceptionStatus.ProtocolError)
				http.response = e.Response as HttpWebResponse;
		}
		catch (Exception e)
		{
			http.errorMessage = e.Message;
		}
		if (webResponse != null)
		{
			Stream s = null;
			try
			{
				s = webResponse.GetResponseStream();
				// The match is exact: "application/json; charset=utf-8" falls through to the byte
				// branches.
				if (webResponse.ContentType.StartsWith("text/") ||
					webResponse.ContentType == "application/json")
				{
					using (var reader = new StreamReader(s, System.Text.Encoding.UTF8))
						http.text = reader.ReadToEnd();
				}
				else if (webResponse.ContentLength > 0)
				{
					// With a known length, reading continues until the array is full; a stream
					// that ends early records "stream too short". A length of zero fills neither
					// text nor bytes.
					var bytes = new byte[webResponse.ContentLength];
					var offset = 0;
					while (offset < bytes.Length)
					{
						var len = s.Read(bytes, offset, bytes.Length - offset);
						if (len == 0)
							throw new Exception("stream too short");
						offset += len;
					}
					http.bytes = bytes;
				}
				else if (webResponse.ContentLength < 0)
				{
					// no length given (chunked): read to the end
					using (var body = new MemoryStream())
					{
						s.CopyTo(body);
						http.bytes = body.ToArray();
					}
				}
			}
			catch (Exception e)
			{
				http.errorMessage = e.Message;
			}
			finally
			{
				if (s != null)
					s.Dispose();
			}
		}
		// Reached on every path, failures included, so WaitForCompletion always stops polling.
		http.completeEvent.Set();
	}
}
