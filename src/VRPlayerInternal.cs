/*
 * Fetches one content record by id from the ad server and keeps its rendering type and per-quality
 * video URLs. Load runs the request in a coroutine hosted on a throwaway GameObject, destroys that
 * object once the response arrives, and then raises OnError or OnLoaded.
 * GetVideoUrlFromVideoQuality reads the stored videos node, which stays null until a load has
 * succeeded.
 */
using UnityEngine;
using System.Collections;

namespace BellaVan {
	public class VRPlayerInternal {
		public delegate void LoadedAction();
		public event LoadedAction OnLoaded;
		public delegate void ErrorAction(int errorCode, string errorMessage);
		public event ErrorAction OnError;

		public RenderingType mediaRenderingType;
		private SimpleJSON.JSONNode videos;

		public void Load(int contentId) {
			EmptyScript emptyScript = new GameObject().AddComponent<EmptyScript>();
			emptyScript.StartCoroutine(LoadContent(contentId, emptyScript));
		}

		IEnumerator LoadContent(int contentId, EmptyScript emptyScript) {
			WWW www = new WWW(VRAdInternal.serverUrl + "content/" + contentId);
			yield return www;
			GameObject.Destroy(emptyScript.gameObject);
			if (!string.IsNullOrEmpty(www.error)) {
				Logger.DebugLog("VRPlayerInternal", "Load failed: " + www.error);
				if (OnError != null) {
					// The code is always 0; only the message carries the cause.
					OnError(0, www.error);
				}
			} else {
				SimpleJSON.JSONNode jNode = SimpleJSON.JSON.Parse(www.text);
				// Any other value, including a missing key, gives Video2D.
				mediaRenderingType = (string)jNode["renderingType"] == "Video360" ? RenderingType.Video360 : RenderingType.Video2D;
				videos = jNode["videos"];
				if (OnLoaded != null) {
					OnLoaded();
				}
			}
		}

		// The content's URL for this quality, or null when it offers none.
		public string GetVideoUrlFromVideoQuality(VideoQualityType videoQuality) {
			// The enum name is the key, for example Quality720P.
			return (string)videos[videoQuality.ToString()];
		}
	}
}
