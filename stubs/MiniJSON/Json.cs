// Stand-in for the MiniJSON library (MiniJSON.Json), handing on to System.Text.Json: Deserialize gives
// Dictionary<string, object>, List<object>, long, double, string, bool or null (and null for text that is
// not JSON); Serialize writes dictionaries, lists and arrays, strings, numbers, booleans and null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace MiniJSON
{
	public static class Json
	{
		static readonly JsonDocumentOptions readOptions = new JsonDocumentOptions
		{
			AllowTrailingCommas = true,
			CommentHandling = JsonCommentHandling.Skip,
		};

		static readonly JsonWriterOptions writeOptions = new JsonWriterOptions
		{
			Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
		};

		/// <summary>The value of a JSON text, or null if the text is null or not JSON.</summary>
		public static object Deserialize(string json)
		{
			if (json == null)
				return null;
			try
			{
				using (var doc = JsonDocument.Parse(json, readOptions))
					return Read(doc.RootElement);
			}
			catch (JsonException)
			{
				return null;
			}
		}

		static object Read(JsonElement e)
		{
			switch (e.ValueKind)
			{
				case JsonValueKind.Object:
					var dict = new Dictionary<string, object>();
					foreach (var p in e.EnumerateObject())
						dict[p.Name] = Read(p.Value);
					return dict;
				case JsonValueKind.Array:
					var list = new List<object>();
					foreach (var item in e.EnumerateArray())
						list.Add(Read(item));
					return list;
				case JsonValueKind.String:
					return e.GetString();
				case JsonValueKind.Number:
					var raw = e.GetRawText();
					long l;
					if (raw.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && e.TryGetInt64(out l))
						return l;
					return e.GetDouble();
				case JsonValueKind.True:
					return true;
				case JsonValueKind.False:
					return false;
				default:
					return null;
			}
		}

		/// <summary>The JSON text of a value built of dictionaries, lists, strings, numbers, booleans and null.</summary>
		public static string Serialize(object obj)
		{
			using (var stream = new MemoryStream())
			{
				using (var writer = new Utf8JsonWriter(stream, writeOptions))
					Write(writer, obj);
				return Encoding.UTF8.GetString(stream.ToArray());
			}
		}

		static void Write(Utf8JsonWriter w, object value)
		{
			switch (value)
			{
				case null:
					w.WriteNullValue();
					return;
				case string s:
					w.WriteStringValue(s);
					return;
				case bool b:
					w.WriteBooleanValue(b);
					return;
				case char c:
					w.WriteStringValue(c.ToString());
					return;
				case IDictionary dict:
					w.WriteStartObject();
					foreach (DictionaryEntry entry in dict)
					{
						w.WritePropertyName(Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
						Write(w, entry.Value);
					}
					w.WriteEndObject();
					return;
				case IEnumerable list:
					w.WriteStartArray();
					foreach (var item in list)
						Write(w, item);
					w.WriteEndArray();
					return;
				case float f:
					if (float.IsNaN(f) || float.IsInfinity(f))
						w.WriteNullValue();
					else
						w.WriteNumberValue(f);
					return;
				case double d:
					if (double.IsNaN(d) || double.IsInfinity(d))
						w.WriteNullValue();
					else
						w.WriteNumberValue(d);
					return;
				case decimal m:
					w.WriteNumberValue(m);
					return;
				case ulong ul:
					w.WriteNumberValue(ul);
					return;
				case sbyte _:
				case byte _:
				case short _:
				case ushort _:
				case int _:
				case uint _:
				case long _:
					w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
					return;
				default:
					// Anything else (an enum, a date, ...) is written as its text, as MiniJSON does.
					w.WriteStringValue(Convert.ToString(value, CultureInfo.InvariantCulture));
					return;
			}
		}
	}
}
