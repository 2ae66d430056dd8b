/*
 * Runs one VR video ad for an ad space. LoadAd starts an ad-network request and a hidden player.
 * The network's answer picks a content id, a VAST video URL or a backup ad, and the chosen video
 * is downloaded before the state becomes Ready. Show must follow LoadAd, since it activates the
 * player created there and plays the chosen video, while position updates send the impression and
 * VAST quartile beacons. Back, unload and error events from the player all lead to Unload. The
 * remaining classes turn the network's JSON answer into content, media and end-card objects.
 */
using UnityEngine;
using System;

namespace BellaVan {
	public class VRAd : VRPlayerCommon {
        // VR Component references
        private BellaVanVRPlayerController bellavanVRPlayerController;
        
        /// <summary>
        /// Sent unchanged both to the ad-network request and to the player's own LoadAd.
        /// </summary>
        private int adSpaceId;
		
		/// <summary>
		/// Listeners get no arguments and read adState or the Is methods to learn the new state.
		/// </summary>
		public delegate void AdStatusChangeAction();
		public event AdStatusChangeAction AdStatusChanged;
		
		/// <summary>
		/// Moved through ChangeAdStatus; writing this public field directly raises no
		/// AdStatusChanged.
		/// </summary>
		public AdState adState = AdState.Idle;

		/// <summary>
		/// One parameterless signature shared by the end-of-video and unload events.
		/// </summary>
		public delegate void ClickAction();
		public event ClickAction OnVideoEnd;
		public event ClickAction OnUnloaded;
        
        private VRAdInternal bellavanAdNetworkInternal;
        private VRPlayerInternal bellavanVRPlayerInternal;

        private string videoURLToPlay;
        private RenderingType videoRenderingTypeToPlay;

        private int skipTimeToPlay;
        private AdEndCard endCardToPlay;
        /// <summary>
        /// Holds only the host of the latest download, so Unload can stop that download by
        /// destroying it.
        /// </summary>
        private EmptyScript downloadHost;
        
        /// <summary>
        /// Set by Show and copied back from the player when the video ends, so it reflects any
        /// switch made during playback.
        /// </summary>
        public bool CardboardEnabled;
        
        /// <summary>
        /// Empty means no impression has been chosen, and position updates then send none; it is
        /// set per branch when the ad network answers.
        /// </summary>
        string trackImpressionStr = "";
        string trackImpressionSourceStr = "";
        
		/// <summary>
		/// Prunes the download cache at once, on a throwaway host object that the prune callback
		/// destroys.
		/// </summary>
		public VRAd(int adSpaceIdParam) {
			adSpaceId = adSpaceIdParam;
            
            EmptyScript emptyScript = new GameObject().AddComponent<EmptyScript>();
            AdDownloader.PruneCachedFiles(emptyScript, delegate(string result) {
                GameObject.Destroy(emptyScript.gameObject);
            });
        }
        
		/// <summary>
		/// Calling it again first unloads the current ad. The network request is sent before the
		/// hidden player is built and wired. The player stays inactive until Show, and AdMode is
		/// set before its own LoadAd.
		/// </summary>
		public void LoadAd() {
            if (bellavanVRPlayerController != null) {
                Unload();
            }
            ChangeAdStatus(AdState.Loading);
            // Nothing of an earlier ad plays or is tracked before this one resolves its own.
            videoURLToPlay = null;
            trackImpressionSourceStr = "";
            
            bellavanAdNetworkInternal = new VRAdInternal();
            bellavanAdNetworkInternal.OnLoaded += OnBellavanAdNetworkInternalOnAdLoaded;
            bellavanAdNetworkInternal.OnError += OnBellavanAdNetworkInternalOnError;
            bellavanAdNetworkInternal.Load(adSpaceId);
            
            bellavanVRPlayerInternal = new VRPlayerInternal();
            bellavanVRPlayerInternal.OnLoaded += OnBellaVanVRPlayerLoaded;
			bellavanVRPlayerInternal.OnError += OnBellaVanVRPlayerError;
            
            //Create VR player
			bellavanVRPlayerController = createPrefab();
            
			bellavanVRPlayerController.gameObject.SetActive(false);
			bellavanVRPlayerController.AdMode = true;
			bellavanVRPlayerController.OnBackClicked += OnBellaVanVRPlayerBackClicked;
			bellavanVRPlayerController.OnVideoReady += OnBellaVanVRPlayerVideoReady;
			bellavanVRPlayerController.OnVideoEnd += OnBellaVanVRPlayerVideoEnd;
			bellavanVRPlayerController.OnUnloaded += OnBellaVanVRPlayerPlayerUnloaded;
			bellavanVRPlayerController.OnError += OnBellaVanVRPlayerError;
			bellavanVRPlayerController.OnVideoPositionUpdated += OnBellaVanVRPlayerVideoPositionUpdated;
			bellavanVRPlayerController.OnCardboardModeChanged += OnBellaVanVRPlayerCardboardModeChanged;
            
            Logger.DebugLog("VRAd", "adSpaceId: " + adSpaceId);
			bellavanVRPlayerController.LoadAd(adSpaceId);
		}
        
        /// <summary>
        /// Raises AdStatusChanged only on a real change, so repeated calls with the same state stay
        /// silent.
        /// </summary>
        void ChangeAdStatus(AdState adState) {
			if (this.adState != adState) {
				this.adState = adState;
				if (AdStatusChanged != null) {
					AdStatusChanged();
				}
			}
		}
        
        void OnBellaVanVRPlayerCardboardModeChanged() {
        }
        
		/// <summary>
		/// Each check is a separate if, so one update past several thresholds sends all of their
		/// beacons in order. Each flag is set before its request, so a beacon fires at most once
		/// per VastController.
		/// </summary>
		void OnBellaVanVRPlayerVideoPositionUpdated(float currentVideoPosition, int videoDuration) {
			
			Logger.DebugLog("VRAd", "currentVideoPositionX --> " + currentVideoPosition + " | videoDuration --> " + videoDuration);	
			
			VastController vastController = bellavanAdNetworkInternal.vastController;	
			// Updates with position or duration at zero are ignored, so nothing is tracked before
			// playback actually advances.
			if (currentVideoPosition > 0 && videoDuration > 0) {
				if (!bellavanAdNetworkInternal.isAlreadyRequestTrackImpression) {
					if (trackImpressionStr != "") {
						bellavanAdNetworkInternal.requestTrackImpression(trackImpressionStr, trackImpressionSourceStr);						
					}
				}
				
				if (vastController != null && vastController.isRunningVast) {
					int marginError = 500;
					
					// Thresholds use integer division and are lowered by 500. A duration of 20000
					// gives 4500, 9500, 14500 and 19500. With a duration of 500 or less, every
					// threshold is at or below zero, so the first positive update sends all four
					// beacons.
					if (currentVideoPosition >= videoDuration/4 - marginError) {
						if (!vastController.isAlreadyTrackFirstQuartile) {
							vastController.isAlreadyTrackFirstQuartile = true;
							vastController.RequestFirstQuartileTrack();
						}
					}
					
					if (currentVideoPosition >= videoDuration/2 - marginError) {
						if (!vastController.isAlreadyTrackMidpoint) {
							vastController.isAlreadyTrackMidpoint = true;
							vastController.RequestMidpointTrack();
						}
					}
					
					if (currentVideoPosition >= videoDuration*3/4 - marginError) {
						if (!vastController.isAlreadyTrackThirdQuartile) {
							vastController.isAlreadyTrackThirdQuartile = true;
							vastController.RequestThirdQuartileTrack();
						}
					}
					
					if (currentVideoPosition >= videoDuration - marginError) {
						if (!vastController.isAlreadyTrackComplete) {
							vastController.isAlreadyTrackComplete = true;
							vastController.RequestCompleteTrack();
						}
					}
				}
				
			}
		}
        
		/// <summary>
		/// Leaves adState as it is; an error path sets Failed before it comes here.
		/// </summary>
		public void Unload() {
			restoreStates();
			if (bellavanVRPlayerController != null) {
				bellavanVRPlayerController.ReleaseCameraTexture();
				bellavanVRPlayerController = null;
				// Late answers of this ad's loads and download must not act on a later load.
				bellavanAdNetworkInternal.OnLoaded -= OnBellavanAdNetworkInternalOnAdLoaded;
				bellavanAdNetworkInternal.OnError -= OnBellavanAdNetworkInternalOnError;
				bellavanVRPlayerInternal.OnLoaded -= OnBellaVanVRPlayerLoaded;
				bellavanVRPlayerInternal.OnError -= OnBellaVanVRPlayerError;
				// A host already destroyed by the download callback compares equal to null under
				// Unity's object equality, so it is not destroyed twice. Destroying a live host
				// stops its download coroutine, so the callback never runs.
				if (downloadHost != null) {
					GameObject.Destroy(downloadHost.gameObject);
				}
			}
			// Runs even when no player was loaded, and OnUnloaded is raised in every case.
			destroyPrefab();
			if (OnUnloaded != null) {
				OnUnloaded();
			}
		}
        
		/// <summary>
		/// Defaults to the Cardboard split view.
		/// </summary>
		public void Show() {
			Show(true);
		}
        
        public void Show(Boolean cardboardEnabled) {
			ChangeAdStatus(AdState.Showing);
			this.CardboardEnabled = cardboardEnabled;
			// States are saved here and restored by Unload, so Show and Unload are meant to be
			// paired.
			saveStates();
			bellavanVRPlayerController.gameObject.SetActive(true);
			bellavanVRPlayerController.RefreshEndCardInformation();
			
			// Before the download finishes this still holds the remote address, and afterwards the
			// local file. An empty string from the quality fallback is not null and is passed on.
			if (videoURLToPlay != null) {
				bellavanVRPlayerController.PlayAd(videoURLToPlay,videoRenderingTypeToPlay,skipTimeToPlay,endCardToPlay,cardboardEnabled);
			}
		}
        
        /// <summary>
        /// Precedence is content id, then VAST URL, then backup ad. The content-id routes wait for
        /// OnBellaVanVRPlayerLoaded to pick a URL, while the VAST route downloads at once as 2D
        /// video. An Unsupported type, or a Passback with neither id nor URL, starts nothing and
        /// leaves the state at Loading.
        /// </summary>
        void OnBellavanAdNetworkInternalOnAdLoaded() {
            Logger.DebugLog("VRAd", "OnBellavanAdNetworkInternalOnAdLoaded");
            
            AdContent adContent = bellavanAdNetworkInternal.adContent;
            
            setAdSkipTime();
            endCardToPlay = adContent.endCard;
            
            switch (adContent.type) {
                case AdImpressionType.Direct:
                    trackImpressionStr = "Direct";
					bellavanVRPlayerInternal.Load(adContent.media.contentId);
                    break;
                case AdImpressionType.BellavanAdNetwork:
					// Only Bellavan ads carry a source into the impression. Direct and backup ads
					// keep the empty source set by LoadAd.
					string sourceStr = "";
					if (adContent.media.source != null && adContent.media.source != "") {
						sourceStr = adContent.media.source;
					}
                    
                    if (adContent.media.contentId != 0) {  //Bellavan ads with content ID
						Logger.DebugLog("VRAd", "adContent.media.contentId => " + adContent.media.contentId);
                        trackImpressionStr = "Bellavan";
						trackImpressionSourceStr = sourceStr;
                        bellavanVRPlayerInternal.Load(adContent.media.contentId);

                    } else if (bellavanAdNetworkInternal.vastController.videoUrl != null) {  //Adapatation layer
                        Logger.DebugLog("VRAd", "vastController.videoUrl => " + bellavanAdNetworkInternal.vastController.videoUrl);
                        trackImpressionStr = "Bellavan";
                        trackImpressionSourceStr = sourceStr;
                        bellavanAdNetworkInternal.vastController.isRunningVast = true;
                        videoURLToPlay = bellavanAdNetworkInternal.vastController.videoUrl;
                        videoRenderingTypeToPlay = RenderingType.Video2D;
                        DownloadAdVideo(videoURLToPlay);
                    } else if (adContent.backupAdId != 0) {  //Default ads (backup ad)
                        Logger.DebugLog("VRAd", "adContent.backupAdId => " + adContent.backupAdId);
                        trackImpressionStr = "BackupAd";
                        // Overrides both the skip time and the end card chosen above with the
                        // backup ad's own values.
                        setBackupAdSkipTime();
                        endCardToPlay = adContent.backupAdEndCard;
						bellavanVRPlayerInternal.Load(adContent.backupAdId);
					}
                    break;
                case AdImpressionType.Passback:
                    if (adContent.media.contentId != 0) {  //Passback ads
                        Logger.DebugLog("VRAd", "adContent.media.contentId => " + adContent.media.contentId);
                        trackImpressionStr = "Passback";
                        bellavanVRPlayerInternal.Load(adContent.media.contentId);

                    } else if (bellavanAdNetworkInternal.vastController.videoUrl != null) {  //Adapatation layer
                        Logger.DebugLog("VRAd", "vastController.videoUrl => " + bellavanAdNetworkInternal.vastController.videoUrl);
                        trackImpressionStr = "Passback";
                        bellavanAdNetworkInternal.vastController.isRunningVast = true;
                        videoURLToPlay = bellavanAdNetworkInternal.vastController.videoUrl;
                        videoRenderingTypeToPlay = RenderingType.Video2D;
                        DownloadAdVideo(videoURLToPlay);
                    }
                    break;
            }
        }
        
        /// <summary>
        /// An error is routed through the same branches as a load, using whatever adContent the
        /// ad-network object then holds.
        /// </summary>
        void OnBellavanAdNetworkInternalOnError(int errorCode, string errorMessage) {
            Logger.DebugLog("VRAd", "OnBellavanAdNetworkInternalOnError");
            OnBellavanAdNetworkInternalOnAdLoaded();
        }
        
        /// <summary>
        /// Zero covers both not skippable and no positive time. Skippable with skipTime 8 gives 8,
        /// skippable with -3 gives 0, and not skippable with 8 gives 0.
        /// </summary>
        void setAdSkipTime() {
			AdContent adContent = bellavanAdNetworkInternal.adContent;
			if (adContent.skippable) {
				if (adContent.skipTime > 0) {
					skipTimeToPlay = adContent.skipTime;
				} else {
					skipTimeToPlay = 0;
				}
			} else {
				skipTimeToPlay = 0;
			}
		}
		
		void setBackupAdSkipTime() {
			AdContent adContent = bellavanAdNetworkInternal.adContent;
			if (adContent.backupAdSkippable) {
				if (adContent.backupAdSkipTime > 0) {
					skipTimeToPlay = adContent.backupAdSkipTime;
				} else {
					skipTimeToPlay = 0;
				}
			} else {
				skipTimeToPlay = 0;
			}
		}
        
		/// <summary>
		/// 1080p is used when it exists and the screen is at least 1080 on both sides, or on
		/// Android above 720 on both sides. An Android 1280x800 screen gets 1080p, while the same
		/// size elsewhere falls back to 720p, then 480p, then an empty string.
		/// </summary>
		void OnBellaVanVRPlayerLoaded() {
            string videoUrlToDownload;
            
            if (bellavanVRPlayerInternal.GetVideoUrlFromVideoQuality(VideoQualityType.Quality1080P) != null && ((Screen.width >= 1080 && Screen.height >= 1080) || (Application.platform == RuntimePlatform.Android && Screen.width > 720 && Screen.height > 720)))
            {
                videoUrlToDownload = bellavanVRPlayerInternal.GetVideoUrlFromVideoQuality(VideoQualityType.Quality1080P);
            }
            else {
                videoUrlToDownload = bellavanVRPlayerInternal.GetVideoUrlFromVideoQuality(VideoQualityType.Quality720P);
                if (videoUrlToDownload == null) {
                    videoUrlToDownload = bellavanVRPlayerInternal.GetVideoUrlFromVideoQuality(VideoQualityType.Quality480P);
                }
                if (videoUrlToDownload == null) {
                    videoUrlToDownload = "";
                }
            }
            
            videoURLToPlay = videoUrlToDownload;
            videoRenderingTypeToPlay = bellavanVRPlayerInternal.mediaRenderingType;    // start with video rendering mode
            DownloadAdVideo(videoURLToPlay);
		}
        
        /// <summary>
        /// Each call makes a new host and replaces downloadHost. Ready is set only in this
        /// callback, so IsReady means a downloaded file exists and videoURLToPlay points to it.
        /// </summary>
        void DownloadAdVideo(string videoUrl) {
            EmptyScript emptyScript = new GameObject().AddComponent<EmptyScript>();
            downloadHost = emptyScript;
            emptyScript.StartCoroutine(AdDownloader.StartDownload(videoUrl, delegate(string error, string fileUrl, string filePath) {
                Logger.DebugLog("DownloadAdVideo", "AdDownloader Returned");
                if (!string.IsNullOrEmpty(error)) {
                    Logger.DebugLog("DownloadAdVideo", "AdDownloader Failed");
                    ChangeAdStatus(AdState.Failed);
                } else {
                    Logger.DebugLog("DownloadAdVideo", "AdDownloader Ready");
                    videoURLToPlay = "file://" + filePath;
                    ChangeAdStatus(AdState.Ready);
                }
                GameObject.Destroy(emptyScript.gameObject);
            }));
        }

		void OnBellaVanVRPlayerBackClicked() {
			Unload();
		}
		
		/// <summary>
		/// Playback starts as soon as the player reports the video ready.
		/// </summary>
		void OnBellaVanVRPlayerVideoReady() {
			bellavanVRPlayerController.Play();
		}
		
		/// <summary>
		/// The Cardboard flag is read before Completed is raised, so status listeners already see
		/// the player's final mode.
		/// </summary>
		void OnBellaVanVRPlayerVideoEnd() {
			CardboardEnabled = bellavanVRPlayerController.CardboardEnabled;
			ChangeAdStatus(AdState.Completed);
			if (OnVideoEnd != null) {
				OnVideoEnd();
			}
		}
		
		void OnBellaVanVRPlayerPlayerUnloaded() {
			Unload();
		}
		
		/// <summary>
		/// Errors from both the player-side loader and the player itself land here. Failed is set
		/// before Unload, so the state survives the unload.
		/// </summary>
		void OnBellaVanVRPlayerError(int errorCode, string errorMessage) {
			ChangeAdStatus(AdState.Failed);
			Unload();
		}

		/// <summary>
		/// Each query compares the single adState field; Idle has no query of its own.
		/// </summary>
		public bool IsLoading() {
			return adState == AdState.Loading;
		}
		
		public bool IsReady() {
			return adState == AdState.Ready;
		}
		
		public bool IsShowing() {
			return adState == AdState.Showing;
		}
		
		public bool IsCompleted() {
			return adState == AdState.Completed;
		}
		
		public bool IsFailed() {
			return adState == AdState.Failed;
		}
	}
	
	/// <summary>
	/// Parsed once from the ad network's JSON. VRAd treats contentId and backupAdId of zero as
	/// absent, and reads a missing number or flag through AsInt and AsBool as zero or false.
	/// </summary>
	public class AdContent {
		private AdImpressionType _AdImpressionType;
		private AdMedia _AdMedia;
		private int _backupAdId;
		private bool _skippable;
		private bool _backupAdSkippable;
		private int _skipTime;
		private int _backupAdSkipTime;
		private AdEndCard _AdEndCard;
		private AdEndCard _BackupAdEndCard;
		
		public AdContent(string str) {
			SimpleJSON.JSONNode jNode = SimpleJSON.JSON.Parse(str);
			// Any type string other than the three known ones becomes Unsupported, which VRAd
			// ignores.
			switch((string)jNode["type"]) {
				case "direct":
					type 			= AdImpressionType.Direct;
					break;
				case "bellavan":
					type 			= AdImpressionType.BellavanAdNetwork;
					break;
				case "passback":
					type 			= AdImpressionType.Passback;
					break;
				default:
					type 			= AdImpressionType.Unsupported;
					break;
			}
			// Media is always built, so VRAd can read media fields without a null check on media
			// itself.
			media					= new AdMedia(jNode["media"]);
			backupAdId			    = jNode["backupAdId"].AsInt;
			skippable 				= jNode["skippable"].AsBool;
			backupAdSkippable 		= jNode["backupAdSkippable"].AsBool;
			skipTime 				= jNode["skipTime"].AsInt;
			backupAdSkipTime 		= jNode["backupAdSkipTime"].AsInt;
			
			// When this test finds no end card, null is kept and handed to the player as
			// endCardToPlay.
			if (jNode["endCard"] != null) {
				endCard				= new AdEndCard(jNode["endCard"]);
			} else {
				endCard = null;
			} 
			
			if (jNode["backupAdEndCard"] != null) {
				backupAdEndCard		= new AdEndCard(jNode["backupAdEndCard"]);
			} else {
				backupAdEndCard = null;
			}
		}
		
		public AdImpressionType type { get { return _AdImpressionType; } set { _AdImpressionType = value; } }
		public AdMedia media { get { return _AdMedia; } set { _AdMedia = value; } }
		public int backupAdId { get { return _backupAdId; } set { _backupAdId = value; } }
		public bool skippable { get { return _skippable; } set { _skippable = value; } }
		public bool backupAdSkippable { get { return _backupAdSkippable; } set { _backupAdSkippable = value; } }
		public int skipTime { get { return _skipTime; } set { _skipTime = value; } }
		public int backupAdSkipTime { get { return _backupAdSkipTime; } set { _backupAdSkipTime = value; } }
		public AdEndCard endCard { get { return _AdEndCard; } set { _AdEndCard = value; } }
		public AdEndCard backupAdEndCard { get { return _BackupAdEndCard; } set { _BackupAdEndCard = value; } }
	}
	
	/// <summary>
	/// Built only when the answer has an end card; its call-to-action object is always built from
	/// the cta node.
	/// </summary>
	public class AdEndCard {
		private string _img;
		private string _notificationText;
		private AdEndCardCTA _AdEndCardCTA;
		
		public AdEndCard(SimpleJSON.JSONNode jNode) {
			img					= (string)jNode["img"];
			notificationText	= (string)jNode["notificationText"];
			cta					= new AdEndCardCTA(jNode["cta"]);
        }
		
		public string img { get { return _img; } set { _img = value; } }
		public string notificationText { get { return _notificationText; } set { _notificationText = value; } }
		public AdEndCardCTA cta { get { return _AdEndCardCTA; } set { _AdEndCardCTA = value; } }
	}
	
	public class AdEndCardCTA {
		private string _text;
		private string _action;
		
		public AdEndCardCTA(SimpleJSON.JSONNode jNode) {
			text 				= (string)jNode["text"];
			action				= (string)jNode["action"];
        }
		
		public string text { get { return _text; } set { _text = value; } }
		public string action { get { return _action; } set { _action = value; } }
	}
	
	/// <summary>
	/// contentId decides in VRAd whether the player-side loader fetches the video, and source, when
	/// not empty, goes with the Bellavan impression.
	/// </summary>
	public class AdMedia {
		private string _url;
		private int _contentId;
		private string _source;
		
		public AdMedia(SimpleJSON.JSONNode jNode) {
			url					= (string)jNode["url"];
			contentId			= jNode["contentId"].AsInt;
			source				= (string)jNode["source"];
        }
		
		public string url { get { return _url; } set { _url = value; } }
		public int contentId { get { return _contentId; } set { _contentId = value; } }
		public string source { get { return _source; } set { _source = value; } }
	}
}
