using UnityEngine;

namespace BellaVan {
	/// <summary>
	/// Writes each message to Unity's log in the form "[tag] message".
	/// </summary>
	public static class Logger {
		public static void DebugLog(string tag, string message) {
			Debug.Log("[" + tag + "] " + message);
		}
	}
}
