using UnityEngine;
using System;
using System.Collections;

namespace BellaVan {
	public class VRAdInternal {
		// The ad network's base URL, ending in "/". The game sets it before loading an ad.
		public static string serverUrl;

		public delegate void LoadedAction();
		public event LoadedAction OnLoaded;
		public delegate void ErrorAction(int errorCode, string errorMessage);
		public event ErrorAction OnError;

		// An empty ad is Unsupported, so nothing loads if the server never answers.
		public AdContent adContent = new AdContent("{}");
		public VastController vastController = new VastController();
		public bool isAlreadyRequestTrackImpression;

		private int adSpaceId;

		public void Load(int adSpaceId) {
			this.adSpaceId = adSpaceId;
			EmptyScript emptyScript = new GameObject().AddComponent<EmptyScript>();
			emptyScript.StartCoroutine(LoadAdContent(emptyScript));
		}

		IEnumerator LoadAdContent(EmptyScript emptyScript) {
			WWW www = new WWW(serverUrl + "ads/" + adSpaceId);
			yield return www;
			if (string.IsNullOrEmpty(www.error)) {
				adContent = new AdContent(www.text);
				// Without a content id, the media URL is a VAST tag that names the video.
				if (adContent.media.contentId == 0 && !string.IsNullOrEmpty(adContent.media.url)) {
					www = new WWW(adContent.media.url);
					yield return www;
					if (string.IsNullOrEmpty(www.error)) {
						vastController.Read(www.text);
					}
				}
			}
			GameObject.Destroy(emptyScript.gameObject);
			if (!string.IsNullOrEmpty(www.error)) {
				Logger.DebugLog("VRAdInternal", "Load failed: " + www.error);
				if (OnError != null) {
					OnError(0, www.error);
				}
			} else if (OnLoaded != null) {
				OnLoaded();
			}
		}

		public void requestTrackImpression(string type, string source) {
			isAlreadyRequestTrackImpression = true;
			new WWW(serverUrl + "track?event=impression&adSpaceId=" + adSpaceId + "&type=" + Uri.EscapeDataString(type) + "&source=" + Uri.EscapeDataString(source));
		}
	}
}
