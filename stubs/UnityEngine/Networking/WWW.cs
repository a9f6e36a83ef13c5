// Stand-in for Unity's WWW (UnityEngine), written from the project's callers: as in Unity, a GET through
// UnityWebRequest, sent when made, that a coroutine can yield on until the answer has come in.
using UnityEngine.Networking;

namespace UnityEngine
{
	/// <summary>
	/// Unlike Unity's WWW, it offers no text, bytes or error.
	/// </summary>
	public class WWW : CustomYieldInstruction
	{
		readonly UnityWebRequest request;

		public WWW(string url)
		{
			request = UnityWebRequest.Get(url);
			request.SendWebRequest();
		}

		public override bool keepWaiting { get { return !request.isDone; } }

		/// <summary>Loads the downloaded PNG or JPEG into the texture; logs an error if the download has not come in or failed.</summary>
		public void LoadImageIntoTexture(Texture2D texture)
		{
			if (!request.isDone)
			{
				Debug.LogError("You are trying to load data from a www stream which has not completed the download yet.");
				return;
			}
			if (request.isNetworkError)
			{
				Debug.LogError("Cannot load image: download failed");
				return;
			}
			var data = request.downloadHandler.data;
			if (texture == null || data == null || !texture.LoadImage(data))
				Debug.LogError("Cannot load image: the download is not a PNG or JPEG image (" + request.url + ")");
		}
	}
}
