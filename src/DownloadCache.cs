using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

[assembly: InternalsVisibleTo("Brakes.Tests")]

// Downloads kept as files in a cache folder of their own, each reused until it expires (as the server's
// Cache-Control max-age or Expires says, or an hour when it says nothing), then fetched again; if the
// fetch fails, the expired copy is given rather than nothing. Downloads run as coroutines on Global.
//   name       - the cache's folder
//   temporary  - kept under Application.temporaryCachePath (the phone may clear it) instead of the data folder
//   maxFiles   - how many files are kept at most (the least recently used go first); -1 for no limit
//   versioned  - the files belong to this version of the app and are dropped when the version changes
// Files are named after their key: the key given with the file (a pack or replay id), or a hash of the URI.
public class DownloadCache
{
	public class CacheFileInfo
	{
		public DateTime expiry;
	}

	class Entry
	{
		public DateTime expiry;
		public DateTime used;
	}

	static readonly TimeSpan DefaultLifetime = TimeSpan.FromHours(1);

	// The clock the cache reads (UTC).
	internal static Func<DateTime> utcNow = () => DateTime.UtcNow;

	readonly string name;
	readonly bool temporary;
	readonly int maxFiles;
	readonly bool versioned;
	string cleanedFolder;

	public DownloadCache(string name, bool temporary = false, int maxFiles = -1, bool versioned = true)
	{
		this.name = name;
		this.temporary = temporary;
		this.maxFiles = maxFiles;
		this.versioned = versioned;
	}

	// ---- Folders ----------------------------------------------------------------------------------

	// The cache's folder, under the current data folder.
	string Folder
	{
		get
		{
			var root = temporary ? Application.temporaryCachePath : Path.Combine(Application.persistentDataPath, "DownloadCache");
			var folder = Path.Combine(root, name);
			if (versioned)
			{
				var current = Path.Combine(folder, Application.version);
				if (cleanedFolder != current)
				{
					cleanedFolder = current;
					DropOtherVersions(folder, Application.version);
				}
				folder = current;
			}
			return folder;
		}
	}

	string FilesFolder
	{
		get
		{
			var files = Path.Combine(Folder, "files");
			Directory.CreateDirectory(files);
			return files;
		}
	}

	string IndexPath { get { return Path.Combine(Folder, "index.json"); } }

	static void DropOtherVersions(string folder, string version)
	{
		if (!Directory.Exists(folder))
			return;
		foreach (var dir in Directory.GetDirectories(folder))
		{
			if (Path.GetFileName(dir) == version)
				continue;
			try
			{
				Directory.Delete(dir, true);
			}
			catch (IOException)
			{
			}
		}
	}

	static string FileNameOf(string key, bool isUri)
	{
		if (isUri)
		{
			using (var sha = SHA1.Create())
			{
				var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? ""));
				var sb = new StringBuilder(hash.Length * 2);
				foreach (var b in hash)
					sb.Append(b.ToString("x2"));
				return sb.ToString();
			}
		}
		if (string.IsNullOrEmpty(key))
			return "_";
		var chars = key.ToCharArray();
		var invalid = Path.GetInvalidFileNameChars();
		for (int i = 0; i < chars.Length; ++i)
			if (Array.IndexOf(invalid, chars[i]) >= 0 || chars[i] == '/' || chars[i] == '\\')
				chars[i] = '_';
		var fileName = new string(chars);
		return fileName == "." || fileName == ".." ? "_" + fileName : fileName;
	}

	// ---- Index of expiry and last use -------------------------------------------------------------

	Dictionary<string, Entry> LoadIndex()
	{
		var index = new Dictionary<string, Entry>();
		var path = IndexPath;
		if (!File.Exists(path))
			return index;
		var json = MiniJSON.Json.Deserialize(File.ReadAllText(path)) as Dictionary<string, object>;
		if (json == null)
			return index;
		foreach (var pair in json)
		{
			var fields = pair.Value as Dictionary<string, object>;
			if (fields == null)
				continue;
			object expiry, used;
			fields.TryGetValue("expiry", out expiry);
			fields.TryGetValue("used", out used);
			index[pair.Key] = new Entry
			{
				expiry = expiry is long e ? new DateTime(e, DateTimeKind.Utc) : DateTime.MinValue,
				used = used is long u ? new DateTime(u, DateTimeKind.Utc) : DateTime.MinValue,
			};
		}
		return index;
	}

	void SaveIndex(Dictionary<string, Entry> index)
	{
		var json = new Dictionary<string, object>();
		foreach (var pair in index)
			json[pair.Key] = new Dictionary<string, object> { { "expiry", pair.Value.expiry.Ticks }, { "used", pair.Value.used.Ticks } };
		Directory.CreateDirectory(Folder);
		File.WriteAllText(IndexPath, MiniJSON.Json.Serialize(json));
	}

	// Drops the least recently used files beyond maxFiles, keeping the one named.
	void Trim(Dictionary<string, Entry> index, string keep)
	{
		if (maxFiles < 0)
			return;
		var files = new List<string>(Directory.GetFiles(FilesFolder));
		if (files.Count <= maxFiles)
			return;
		Func<string, DateTime> lastUse = (path) =>
		{
			Entry entry;
			return index.TryGetValue(Path.GetFileName(path), out entry) ? entry.used : File.GetLastWriteTimeUtc(path);
		};
		files.Sort((a, b) => lastUse(a).CompareTo(lastUse(b)));
		int count = files.Count;
		foreach (var file in files)
		{
			if (count <= maxFiles)
				break;
			var fileName = Path.GetFileName(file);
			if (fileName == keep)
				continue;
			File.Delete(file);
			index.Remove(fileName);
			count--;
		}
	}

	// ---- Files kept by the callers themselves -----------------------------------------------------

	public int FileCount { get { return Directory.GetFiles(FilesFolder).Length; } }

	/// <summary>The full paths of the files in the cache.</summary>
	public string[] FileNames { get { return Directory.GetFiles(FilesFolder); } }

	/// <summary>The full path of the file kept under the key.</summary>
	public string GetPath(string key)
	{
		return Path.Combine(FilesFolder, FileNameOf(key, false));
	}

	/// <summary>Marks the file kept under the key as just used (one written by the caller never expires).</summary>
	public void SetFileUsed(string key)
	{
		var fileName = FileNameOf(key, false);
		var index = LoadIndex();
		Entry entry;
		if (!index.TryGetValue(fileName, out entry))
			index[fileName] = entry = new Entry { expiry = DateTime.MaxValue };
		entry.used = utcNow();
		Trim(index, fileName);
		SaveIndex(index);
	}

	public void RemoveFile(string key)
	{
		var fileName = FileNameOf(key, false);
		var path = Path.Combine(FilesFolder, fileName);
		if (File.Exists(path))
			File.Delete(path);
		var index = LoadIndex();
		if (index.Remove(fileName))
			SaveIndex(index);
	}

	/// <summary>When the file kept for a URI (isUri) or a key expires; DateTime.MinValue if there is none.</summary>
	public CacheFileInfo GetFileInfo(string keyOrUri, bool isUri)
	{
		var fileName = FileNameOf(keyOrUri, isUri);
		var info = new CacheFileInfo { expiry = DateTime.MinValue };
		Entry entry;
		if (File.Exists(Path.Combine(FilesFolder, fileName)) && LoadIndex().TryGetValue(fileName, out entry))
			info.expiry = entry.expiry;
		return info;
	}

	// ---- Fetching ---------------------------------------------------------------------------------

	/// <summary>The text at the URI (UTF-8), or null if it can't be had.</summary>
	public void FetchText(string uri, Action<string> callback)
	{
		Fetch(FileNameOf(uri, true), uri, -1, -1, (data) =>
		{
			if (callback == null)
				return;
			if (data == null)
			{
				callback(null);
				return;
			}
			var text = Encoding.UTF8.GetString(data);
			callback(text.Length > 0 && text[0] == '\uFEFF' ? text.Substring(1) : text);
		});
	}

	/// <summary>The bytes at the URI, kept under the key; null if they can't be had.</summary>
	public void FetchBytes(string key, string uri, Action<byte[]> callback)
	{
		Fetch(FileNameOf(key, false), uri, -1, -1, callback);
	}

	/// <summary>Bytes from..to (inclusive) of the file at the URI: from the kept file if there is one, else
	/// only that range is asked for, and not kept.</summary>
	public void FetchBytes(string key, string uri, int from, int to, Action<byte[]> callback)
	{
		Fetch(FileNameOf(key, false), uri, from, to, callback);
	}

	/// <summary>The image at the URI as a sprite, or null if it can't be had or isn't a PNG or JPEG.</summary>
	public void FetchSprite(string uri, Action<Sprite> callback)
	{
		Fetch(FileNameOf(uri, true), uri, -1, -1, (data) =>
		{
			if (callback == null)
				return;
			Sprite sprite = null;
			if (data != null)
			{
				var texture = new Texture2D(2, 2);
				texture.name = Path.GetFileNameWithoutExtension(uri ?? "");
				if (texture.LoadImage(data))
					sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
			}
			callback(sprite);
		});
	}

	static byte[] Slice(byte[] data, int from, int to)
	{
		if (data == null || from < 0)
			return data;
		if (from >= data.Length)
			return new byte[0];
		int end = to < 0 || to >= data.Length ? data.Length - 1 : to;
		var part = new byte[Math.Max(0, end - from + 1)];
		Array.Copy(data, from, part, 0, part.Length);
		return part;
	}

	void Fetch(string fileName, string uri, int from, int to, Action<byte[]> callback)
	{
		var path = Path.Combine(FilesFolder, fileName);
		var index = LoadIndex();
		Entry entry;
		if (File.Exists(path) && index.TryGetValue(fileName, out entry) && entry.expiry > utcNow())
		{
			entry.used = utcNow();
			SaveIndex(index);
			Answer(callback, Slice(File.ReadAllBytes(path), from, to));
			return;
		}
		if (string.IsNullOrEmpty(uri) || Global.instance == null)
		{
			if (Global.instance == null)
				Debug.LogWarning("DownloadCache: no Global to download " + uri);
			Answer(callback, File.Exists(path) ? Slice(File.ReadAllBytes(path), from, to) : null);
			return;
		}
		Global.instance.StartCoroutine(Download(fileName, uri, from, to, callback));
	}

	IEnumerator Download(string fileName, string uri, int from, int to, Action<byte[]> callback)
	{
		using (var request = UnityWebRequest.Get(uri))
		{
			bool range = from >= 0;
			if (range)
				request.SetRequestHeader("Range", "bytes=" + from + "-" + (to >= 0 ? to.ToString() : ""));
			yield return request.SendWebRequest();

			var path = Path.Combine(FilesFolder, fileName);
			if (request.isNetworkError || request.isHttpError || request.downloadHandler.data == null)
			{
				Debug.LogWarning("DownloadCache: " + uri + ": " + request.error);
				Answer(callback, File.Exists(path) ? Slice(File.ReadAllBytes(path), from, to) : null);
				yield break;
			}

			var data = request.downloadHandler.data;
			if (range)
			{
				// A server that ignores the range sends the whole file.
				Answer(callback, request.responseCode == 206 ? data : Slice(data, from, to));
				yield break;
			}

			File.WriteAllBytes(path, data);
			var index = LoadIndex();
			var now = utcNow();
			index[fileName] = new Entry { expiry = ExpiryOf(request, now), used = now };
			Trim(index, fileName);
			SaveIndex(index);
			Answer(callback, data);
		}
	}

	// When a download expires, as the server's headers say.
	static DateTime ExpiryOf(UnityWebRequest request, DateTime now)
	{
		var cacheControl = request.GetResponseHeader("Cache-Control");
		if (!string.IsNullOrEmpty(cacheControl))
		{
			foreach (var part in cacheControl.Split(','))
			{
				var directive = part.Trim().ToLowerInvariant();
				if (directive == "no-cache" || directive == "no-store")
					return now;
				int seconds;
				if (directive.StartsWith("max-age=", StringComparison.Ordinal) && int.TryParse(directive.Substring(8), out seconds))
					return now.AddSeconds(Math.Max(0, seconds));
			}
		}
		var expires = request.GetResponseHeader("Expires");
		DateTimeOffset at;
		if (!string.IsNullOrEmpty(expires) && DateTimeOffset.TryParse(expires, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out at))
			return at.UtcDateTime;
		return now + DefaultLifetime;
	}

	static void Answer(Action<byte[]> callback, byte[] data)
	{
		if (callback != null)
			callback(data);
	}
}
