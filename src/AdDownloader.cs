using UnityEngine;
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BellaVan {
	// Keeps downloaded ad videos under the cache path, one file per URL.
	public static class AdDownloader {
		public delegate void DownloadAction(string error, string fileUrl, string filePath);
		public delegate void PruneAction(string result);

		// Files not used for this many days are pruned.
		const int maxAgeDays = 7;

		static string CacheFolder {
			get { return Path.Combine(Application.temporaryCachePath, "BellaVan"); }
		}

		// The file name is a hash of the whole URL; the extension is kept for the video player.
		static string CachedFilePath(string url) {
			string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)));
			return Path.Combine(CacheFolder, hash + Path.GetExtension(url.Split('?')[0]));
		}

		public static IEnumerator StartDownload(string url, DownloadAction callback) {
			string filePath = CachedFilePath(url);
			if (File.Exists(filePath)) {
				Logger.DebugLog("AdDownloader", "Cached: " + url);
				// A reused file is fresh again, so pruning keeps it.
				File.SetLastWriteTimeUtc(filePath, DateTime.UtcNow);
				callback(null, url, filePath);
				yield break;
			}
			WWW www = new WWW(url);
			yield return www;
			if (!string.IsNullOrEmpty(www.error)) {
				callback(www.error, url, null);
			} else {
				Directory.CreateDirectory(CacheFolder);
				File.WriteAllBytes(filePath, www.bytes);
				callback(null, url, filePath);
			}
		}

		public static void PruneCachedFiles(MonoBehaviour host, PruneAction callback) {
			host.StartCoroutine(Prune(callback));
		}

		// One file a frame, so pruning a large cache does not stall the game.
		static IEnumerator Prune(PruneAction callback) {
			int pruned = 0;
			if (Directory.Exists(CacheFolder)) {
				foreach (string file in Directory.GetFiles(CacheFolder)) {
					if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-maxAgeDays)) {
						File.Delete(file);
						pruned++;
					}
					yield return null;
				}
			}
			callback("Pruned " + pruned + " cached files");
		}
	}
}
