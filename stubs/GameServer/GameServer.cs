// Stand-in for the game's own server (cloud config, remote settings, messages, translation patches, mission
// config, cross-promotion, images and replays): a small HTTP server on 127.0.0.1, on a port chosen free when
// it starts, that serves the files of one folder. GET and HEAD answer a file (with a byte range if asked,
// as replay headers are fetched); POST and PUT store the body as the file at that path (a submitted replay)
// and answer 201. Because the port is chosen at start, a served .json or .txt file that names addresses on
// the server itself writes them as {server}, which is filled in with the address when it is served.
// Nothing else is served and no outside address is involved. Runs and tests that need the server start it
// with Start(folder) and point the game's server setting (BRAKES_SERVER) at the address it answers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public static class GameServer
{
	static HttpListener listener;
	static Thread thread;
	static string root;

	// The address the server answers on (http://127.0.0.1:port), or null when stopped.
	static string address;

	/// <summary>Serves the folder over loopback (stopping a server already running) and answers its address.</summary>
	public static string Start(string folder)
	{
		Stop();
		root = Path.GetFullPath(folder);
		Directory.CreateDirectory(root);
		for (int attempt = 0; ; attempt++)
		{
			int port = FreePort();
			var candidate = new HttpListener();
			candidate.Prefixes.Add("http://127.0.0.1:" + port + "/");
			try
			{
				candidate.Start();
			}
			catch (HttpListenerException)
			{
				// Taken between the probe and the start: try another port.
				candidate.Close();
				if (attempt >= 10)
					throw;
				continue;
			}
			listener = candidate;
			address = "http://127.0.0.1:" + port;
			break;
		}
		var serving = listener;
		thread = new Thread(() => Serve(serving)) { IsBackground = true, Name = "GameServer" };
		thread.Start();
		return address;
	}

	/// <summary>Stops the server; its port then refuses connections.</summary>
	public static void Stop()
	{
		if (listener == null)
			return;
		try
		{
			listener.Stop();
			listener.Close();
		}
		catch (ObjectDisposedException)
		{
		}
		thread.Join(2000);
		listener = null;
		thread = null;
		address = null;
	}

	static int FreePort()
	{
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		return port;
	}

	static void Serve(HttpListener serving)
	{
		while (serving.IsListening)
		{
			HttpListenerContext context;
			try
			{
				context = serving.GetContext();
			}
			catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
			{
				return;
			}
			try
			{
				Answer(context);
			}
			catch (Exception e) when (e is IOException || e is HttpListenerException || e is UnauthorizedAccessException || e is ObjectDisposedException || e is InvalidOperationException)
			{
				// The client went away, the file could not be had or the server was stopped: nothing more to tell it.
				try { context.Response.Abort(); } catch (Exception) { }
			}
		}
	}

	// The file the request's path names, inside the served folder; null for a path that leaves it.
	static string FileOf(HttpListenerRequest request)
	{
		var relative = Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/');
		var path = Path.GetFullPath(Path.Combine(root, relative));
		if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
			return null;
		return path;
	}

	static void Answer(HttpListenerContext context)
	{
		var request = context.Request;
		var response = context.Response;
		var path = FileOf(request);
		switch (request.HttpMethod)
		{
			case "GET":
			case "HEAD":
				if (path == null || !File.Exists(path))
				{
					Reply(response, 404, "text/plain", Encoding.UTF8.GetBytes("not found"), request.HttpMethod == "HEAD");
					return;
				}
				var data = FillAddress(path, File.ReadAllBytes(path));
				int from, to;
				if (ReadRange(request.Headers["Range"], data.Length, out from, out to))
				{
					var part = new byte[to - from + 1];
					Array.Copy(data, from, part, 0, part.Length);
					response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + data.Length);
					Reply(response, 206, ContentTypeOf(path), part, request.HttpMethod == "HEAD");
					return;
				}
				Reply(response, 200, ContentTypeOf(path), data, request.HttpMethod == "HEAD");
				return;
			case "POST":
			case "PUT":
				if (path == null)
				{
					Reply(response, 403, "text/plain", Encoding.UTF8.GetBytes("forbidden"), false);
					return;
				}
				byte[] body;
				using (var stream = new MemoryStream())
				{
					request.InputStream.CopyTo(stream);
					body = stream.ToArray();
				}
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllBytes(path, body);
				var stored = path.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
				response.AddHeader("Location", "/" + stored);
				Reply(response, 201, "text/plain", Encoding.UTF8.GetBytes(stored), false);
				return;
			default:
				Reply(response, 405, "text/plain", Encoding.UTF8.GetBytes("method not allowed"), false);
				return;
		}
	}

	// A text file with its {server} placeholders replaced by the server's address.
	static byte[] FillAddress(string path, byte[] data)
	{
		var extension = Path.GetExtension(path).ToLowerInvariant();
		if (extension != ".json" && extension != ".txt")
			return data;
		var text = Encoding.UTF8.GetString(data);
		return text.Contains("{server}") ? Encoding.UTF8.GetBytes(text.Replace("{server}", address)) : data;
	}

	// "bytes=from-to" or "bytes=from-" within the file's length.
	static bool ReadRange(string header, int length, out int from, out int to)
	{
		from = to = -1;
		if (string.IsNullOrEmpty(header) || !header.StartsWith("bytes=", StringComparison.Ordinal) || header.Contains(","))
			return false;
		var parts = header.Substring(6).Split('-');
		if (parts.Length != 2 || !int.TryParse(parts[0], out from) || from < 0 || from >= length)
			return false;
		if (parts[1].Length == 0 || !int.TryParse(parts[1], out to) || to >= length)
			to = length - 1;
		return to >= from;
	}

	static readonly Dictionary<string, string> contentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
	{
		{ ".json", "application/json" },
		{ ".txt", "text/plain; charset=utf-8" },
		{ ".html", "text/html; charset=utf-8" },
		{ ".png", "image/png" },
		{ ".jpg", "image/jpeg" },
		{ ".jpeg", "image/jpeg" },
	};

	static string ContentTypeOf(string path)
	{
		string type;
		return contentTypes.TryGetValue(Path.GetExtension(path), out type) ? type : "application/octet-stream";
	}

	static void Reply(HttpListenerResponse response, int status, string contentType, byte[] body, bool headOnly)
	{
		response.StatusCode = status;
		response.ContentType = contentType;
		response.ContentLength64 = body.Length;
		if (!headOnly)
			response.OutputStream.Write(body, 0, body.Length);
		response.Close();
	}
}
