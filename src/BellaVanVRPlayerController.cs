/*
 * Wraps a video player component to play one ad video and report its progress through events.
 * LoadAd clears the previous ad; PlayAd stores the skip time and end card, sets cardboard mode and
 * starts preparing the URL, and when preparing completes OnVideoReady fires. Play is a separate
 * call, since preparing alone does not start playback. Each frame, Update reports the position
 * while playing and handles the back key and a tap on the end card. The ended flag, set when the
 * loop point is reached, gates the end card text, the tap and leaving an ad.
 */
using UnityEngine;
using UnityEngine.Video;

namespace BellaVan {
	public class BellaVanVRPlayerController : MonoBehaviour {
		public delegate void PlayerAction();
		public event PlayerAction OnBackClicked;
		public event PlayerAction OnVideoReady;
		public event PlayerAction OnVideoEnd;
		public event PlayerAction OnUnloaded;
		public event PlayerAction OnCardboardModeChanged;
		public delegate void ErrorAction(int errorCode, string errorMessage);
		public event ErrorAction OnError;
		public delegate void PositionAction(float positionMs, int durationMs);
		public event PositionAction OnVideoPositionUpdated;

		/// <summary>
		/// When false, the back key always raises OnBackClicked; when true, it does so only after
		/// the end or past the skip time.
		/// </summary>
		public bool AdMode;

		private bool cardboardEnabled;
		private VideoPlayer videoPlayer;
		private TextMesh endCardText;
		/// <summary>
		/// In seconds, compared with videoPlayer.time; with zero or less, an ad can be left only
		/// after its end. With 2, Escape at 1.5 s is ignored and Escape at 2.0 s passes.
		/// </summary>
		private int skipTime;
		private AdEndCard endCard;
		private bool ended;

		public bool CardboardEnabled {
			get { return cardboardEnabled; }
			set {
				// Fires only on a real change, so a PlayAd that passes the current value raises
				// nothing.
				if (cardboardEnabled != value) {
					cardboardEnabled = value;
					if (OnCardboardModeChanged != null) {
						OnCardboardModeChanged();
					}
				}
			}
		}

		void Awake() {
			videoPlayer = gameObject.AddComponent<VideoPlayer>();
			// The texture takes the screen size at Awake; later changes to Screen.width or height
			// do not resize it.
			videoPlayer.targetTexture = new RenderTexture(Screen.width, Screen.height, 24);
			videoPlayer.prepareCompleted += delegate(VideoPlayer source) {
				if (OnVideoReady != null) {
					OnVideoReady();
				}
			};
			videoPlayer.errorReceived += delegate(VideoPlayer source, string message) {
				Logger.DebugLog("BellaVanVRPlayerController", "Video error: " + message);
				if (OnError != null) {
					// The code is 0 for every player error, so only the message tells errors
					// apart.
					OnError(0, message);
				}
			};
			videoPlayer.loopPointReached += delegate(VideoPlayer source) {
				// Set before RefreshEndCardInformation, which shows the card text only once ended
				// is true.
				ended = true;
				RefreshEndCardInformation();
				if (OnVideoEnd != null) {
					OnVideoEnd();
				}
			};
			endCardText = gameObject.AddComponent<TextMesh>();
		}

		public void LoadAd(int adSpaceId) {
			Logger.DebugLog("BellaVanVRPlayerController", "LoadAd adSpaceId: " + adSpaceId);
			// Stopping resets time to zero, and clearing ended and endCard blanks the card, so a
			// reused controller carries nothing over from the last ad; adSpaceId is only logged.
			videoPlayer.Stop();
			ended = false;
			endCard = null;
			RefreshEndCardInformation();
		}

		public void PlayAd(string url, RenderingType renderingType, int skipTime, AdEndCard endCard, bool cardboardEnabled) {
			this.skipTime = skipTime;
			this.endCard = endCard;
			CardboardEnabled = cardboardEnabled;
			Logger.DebugLog("BellaVanVRPlayerController", "PlayAd url: " + url + " renderingType: " + renderingType);
			// renderingType is only logged; the player gets just the URL.
			videoPlayer.url = url;
			videoPlayer.Prepare();
		}

		public void Play() {
			videoPlayer.Play();
		}

		void Update() {
			if (videoPlayer.isPlaying && OnVideoPositionUpdated != null) {
				// Seconds become milliseconds, and the duration is truncated: a 12.3456 s video
				// reports 12345.
				OnVideoPositionUpdated((float)(videoPlayer.time * 1000), (int)(videoPlayer.length * 1000));
			}
			if (Input.GetKeyDown(KeyCode.Escape)) {
				// An ad can be left only after its end, or once its skip time has played.
				if (!AdMode || ended || (skipTime > 0 && videoPlayer.time >= skipTime)) {
					if (OnBackClicked != null) {
						OnBackClicked();
					}
				}
			} else if (Input.GetMouseButtonDown(0) && ended && endCard != null && !string.IsNullOrEmpty(endCard.cta.action)) {
				Application.OpenURL(endCard.cta.action);
				// Unloading follows opening the action URL, so the owner tears down after leaving
				// for the link.
				if (OnUnloaded != null) {
					OnUnloaded();
				}
			}
		}

		// The end card shows only after the video has ended.
		public void RefreshEndCardInformation() {
			if (ended && endCard != null) {
				endCardText.text = endCard.notificationText + "\n" + endCard.cta.text;
			} else {
				endCardText.text = "";
			}
		}

		public void ReleaseCameraTexture() {
			videoPlayer.Stop();
			videoPlayer.targetTexture.Release();
		}
	}
}
