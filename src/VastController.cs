/*
 * Reads a VAST XML document for its first media file URL and its tracking elements, then sends a
 * GET to each tracking URL whose event attribute matches a requested event. The isAlreadyTrack
 * flags are public fields that this class never sets or reads.
 */
using UnityEngine;
using System.Xml;

namespace BellaVan {
	public class VastController {
		public bool isRunningVast;
		public string videoUrl;
		public bool isAlreadyTrackFirstQuartile;
		public bool isAlreadyTrackMidpoint;
		public bool isAlreadyTrackThirdQuartile;
		public bool isAlreadyTrackComplete;

		private XmlNodeList trackingEvents;

		public void Read(string vastXml) {
			XmlDocument document = new XmlDocument();
			// Malformed XML throws here, before videoUrl or trackingEvents change.
			document.LoadXml(vastXml);
			XmlNodeList mediaFiles = document.GetElementsByTagName("MediaFile");
			// With no MediaFile, videoUrl keeps its earlier value, which is null on a new
			// controller.
			if (mediaFiles.Count > 0) {
				videoUrl = mediaFiles[0].InnerText.Trim();
			}
			trackingEvents = document.GetElementsByTagName("Tracking");
		}

		public void RequestFirstQuartileTrack() {
			RequestTrack("firstQuartile");
		}

		public void RequestMidpointTrack() {
			RequestTrack("midpoint");
		}

		public void RequestThirdQuartileTrack() {
			RequestTrack("thirdQuartile");
		}

		public void RequestCompleteTrack() {
			RequestTrack("complete");
		}

		// Quartile tracking runs only once Read has found a video, so trackingEvents is set.
		void RequestTrack(string eventName) {
			foreach (XmlElement tracking in trackingEvents) {
				// Every matching element gets a request, so two Tracking entries for one event
				// both fire.
				if (tracking.GetAttribute("event") == eventName) {
					Logger.DebugLog("VastController", "Track " + eventName);
					// The response is never read; only the request matters.
					new WWW(tracking.InnerText.Trim());
				}
			}
		}
	}
}
