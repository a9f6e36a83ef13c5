// Stand-in for Unity's WWWForm (UnityEngine), written from the project's callers: the fields of a web form,
// sent by UnityWebRequest.Post as an application/x-www-form-urlencoded body.
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace UnityEngine
{
	/// <summary>
	/// There are no binary fields here, so the body is never multipart, as Unity's can be.
	/// </summary>
	public class WWWForm
	{
		readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

		public WWWForm() { }

		public void AddField(string fieldName, string value)
		{
			fields.Add(new KeyValuePair<string, string>(fieldName, value ?? ""));
		}

		public void AddField(string fieldName, int i)
		{
			AddField(fieldName, i.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}

		/// <summary>The fields url-encoded in the order they were added: name=value&amp;name=value.</summary>
		public byte[] data
		{
			get
			{
				var body = new StringBuilder();
				foreach (var pair in fields)
				{
					if (body.Length > 0)
						body.Append('&');
					body.Append(WebUtility.UrlEncode(pair.Key)).Append('=').Append(WebUtility.UrlEncode(pair.Value));
				}
				return Encoding.UTF8.GetBytes(body.ToString());
			}
		}

		public Dictionary<string, string> headers
		{
			get { return new Dictionary<string, string> { { "Content-Type", "application/x-www-form-urlencoded" } }; }
		}
	}
}
