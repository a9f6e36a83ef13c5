// Stand-in for Unity's UnityWebRequest and DownloadHandler (UnityEngine.Networking): real HTTP through
// HttpClient, to loopback addresses only (any other host answers a connection error), and file:// through
// File. Facebook's Graph address (graph.facebook.com) is answered in process by the FacebookGraph stand-in
// (stubs/Facebook/). Post sends a WWWForm's fields url-encoded, Put the bytes given. SendWebRequest gives a
// UnityWebRequestAsyncOperation that a coroutine can yield on; it is done when the answer has come in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
	public class DownloadHandler : IDisposable
	{
		internal byte[] m_Data;

		public byte[] data { get { return m_Data; } }

		public string text
		{
			get
			{
				if (m_Data == null)
					return null;
				var t = Encoding.UTF8.GetString(m_Data);
				return t.Length > 0 && t[0] == '\uFEFF' ? t.Substring(1) : t;
			}
		}

		public bool isDone { get; internal set; }

		/// <summary>
		/// Dispose does nothing in this stub, unlike Unity, where it frees the handler's native
		/// buffer.
		/// </summary>
		public void Dispose() { }
	}

	public class DownloadHandlerBuffer : DownloadHandler { }

	public class UnityWebRequestAsyncOperation : AsyncOperation
	{
		public UnityWebRequest webRequest { get; internal set; }
	}

	public class UnityWebRequest : IDisposable
	{
		public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

		public const string kHttpVerbGET = "GET";

		static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = Timeout.InfiniteTimeSpan };

		readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		Dictionary<string, string> responseHeaders;
		Task<Answer> pending;
		// The body sent (Unity's upload handler), null for none.
		byte[] uploadData;
		UnityWebRequestAsyncOperation operation;

		public string url { get; set; }
		public string method { get; set; }
		public DownloadHandler downloadHandler { get; set; }
		/// <summary>Seconds before the request gives up; 0 waits as long as it takes.</summary>
		public int timeout { get; set; }
		public long responseCode { get; private set; }
		public string error { get; private set; }
		public Result result { get; private set; } = Result.InProgress;
		public bool isNetworkError { get { return result == Result.ConnectionError; } }
		public bool isHttpError { get { return result == Result.ProtocolError; } }
		public ulong downloadedBytes { get { return downloadHandler != null && downloadHandler.data != null ? (ulong)downloadHandler.data.Length : 0UL; } }

		public bool isDone
		{
			get
			{
				if (operation != null)
					return operation.isDone;
				return false;
			}
		}

		/// <summary>
		/// In this stub progress jumps from 0 straight to 1 once the request is done, unlike Unity,
		/// which reports the share received as the body arrives.
		/// </summary>
		public float downloadProgress { get { return isDone ? 1f : 0f; } }

		public UnityWebRequest() : this(null, kHttpVerbGET) { }

		public UnityWebRequest(string url) : this(url, kHttpVerbGET) { }

		public UnityWebRequest(string url, string method)
		{
			this.url = url;
			this.method = method;
		}

		public static UnityWebRequest Get(string uri)
		{
			return new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };
		}

		/// <summary>A POST of the form's fields, url-encoded, with the form's headers.</summary>
		public static UnityWebRequest Post(string uri, WWWForm formData)
		{
			var request = new UnityWebRequest(uri, "POST") { downloadHandler = new DownloadHandlerBuffer() };
			var data = formData.data;
			request.uploadData = data.Length > 0 ? data : null;
			foreach (var header in formData.headers)
				request.SetRequestHeader(header.Key, header.Value);
			return request;
		}

		/// <summary>A PUT of the bytes as they are.</summary>
		public static UnityWebRequest Put(string uri, byte[] bodyData)
		{
			return new UnityWebRequest(uri, "PUT") { downloadHandler = new DownloadHandlerBuffer(), uploadData = bodyData };
		}

		public void SetRequestHeader(string name, string value) { requestHeaders[name] = value; }

		public string GetRequestHeader(string name)
		{
			string v;
			return requestHeaders.TryGetValue(name, out v) ? v : null;
		}

		public string GetResponseHeader(string name)
		{
			string v;
			return responseHeaders != null && responseHeaders.TryGetValue(name, out v) ? v : null;
		}

		public Dictionary<string, string> GetResponseHeaders() { return responseHeaders; }

		public UnityWebRequestAsyncOperation SendWebRequest()
		{
			if (operation != null)
				throw new InvalidOperationException("UnityWebRequest has already been sent");
			operation = new UnityWebRequestAsyncOperation { webRequest = this };
			pending = Task.Run(() => Send());
			operation.doneCheck = () =>
			{
				if (!pending.IsCompleted)
					return false;
				Complete(pending.Result);
				return true;
			};
			return operation;
		}

		/// <summary>
		/// Abort does nothing in this stub, so the transfer runs on and its answer still arrives,
		/// unlike Unity, where Abort stops the request and ends it with an error.
		/// </summary>
		public void Abort() { }

		/// <summary>
		/// Dispose does nothing in this stub, unlike Unity, where it frees the request's native
		/// resources.
		/// </summary>
		public void Dispose() { }

		// ---- The transfer, on a worker thread ----------------------------------------------------------

		sealed class Answer
		{
			public long code;
			public byte[] data;
			public string error;
			public Result result;
			public Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		}

		Answer Send()
		{
			Uri uri;
			if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri))
				return new Answer { error = "Malformed URL", result = Result.ConnectionError };
			if (uri.IsFile)
				return SendFile(uri);
			if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
				return new Answer { error = "Unsupported protocol", result = Result.ConnectionError };
			if (FacebookGraph.Serves(uri))
				return SendToGraph(uri);
			if (!uri.IsLoopback)
				return new Answer { error = "Cannot connect to destination host (only loopback addresses here)", result = Result.ConnectionError };
			return SendHttp(uri);
		}

		Answer SendFile(Uri uri)
		{
			var path = uri.LocalPath;
			try
			{
				var bytes = File.ReadAllBytes(path);
				var answer = new Answer { code = 200, result = Result.Success };
				answer.data = bytes;
				return answer;
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				return new Answer { error = "Cannot connect to destination host", result = Result.ConnectionError };
			}
		}

		Answer SendToGraph(Uri uri)
		{
			string contentType;
			requestHeaders.TryGetValue("Content-Type", out contentType);
			var reply = FacebookGraph.Answer(method ?? kHttpVerbGET, uri, contentType, uploadData);
			var answer = new Answer { code = reply.code, data = reply.body };
			answer.headers["Content-Type"] = reply.contentType;
			if (answer.code >= 400)
			{
				answer.result = Result.ProtocolError;
				answer.error = "HTTP/1.1 " + answer.code + " " + reply.reason;
			}
			else
			{
				answer.result = Result.Success;
			}
			return answer;
		}

		Answer SendHttp(Uri uri)
		{
			using (var cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource())
			using (var message = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), uri))
			{
				if (uploadData != null)
					message.Content = new ByteArrayContent(uploadData);
				foreach (var header in requestHeaders)
					if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
					{
						message.Content = message.Content ?? new ByteArrayContent(new byte[0]);
						message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
					}
				try
				{
					using (var response = client.SendAsync(message, cancel.Token).GetAwaiter().GetResult())
					{
						var answer = new Answer { code = (long)response.StatusCode };
						foreach (var h in response.Headers)
							answer.headers[h.Key] = string.Join(", ", h.Value);
						foreach (var h in response.Content.Headers)
							answer.headers[h.Key] = string.Join(", ", h.Value);
						answer.data = response.Content.ReadAsByteArrayAsync(cancel.Token).GetAwaiter().GetResult();
						if (answer.code >= 400)
						{
							answer.result = Result.ProtocolError;
							answer.error = "HTTP/1.1 " + answer.code + " " + response.ReasonPhrase;
						}
						else
						{
							answer.result = Result.Success;
						}
						return answer;
					}
				}
				catch (OperationCanceledException)
				{
					return new Answer { error = "Request timeout", result = Result.ConnectionError };
				}
				catch (HttpRequestException e)
				{
					return new Answer { error = "Cannot connect to destination host: " + e.Message, result = Result.ConnectionError };
				}
			}
		}

		// Back on the main thread, once the operation is seen done.
		void Complete(Answer answer)
		{
			responseCode = answer.code;
			error = answer.error;
			result = answer.result;
			responseHeaders = answer.headers;
			if (downloadHandler != null)
			{
				downloadHandler.m_Data = answer.data;
				downloadHandler.isDone = true;
			}
		}
	}
}
