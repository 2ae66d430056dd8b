using UnityEngine;

namespace BellaVan {
	public class VRPlayerCommon {
		private GameObject playerObject;
		private bool statesSaved;
		private ScreenOrientation savedOrientation;

		protected BellaVanVRPlayerController createPrefab() {
			playerObject = new GameObject("BellaVanVRPlayer");
			return playerObject.AddComponent<BellaVanVRPlayerController>();
		}

		protected void destroyPrefab() {
			if (playerObject != null) {
				GameObject.Destroy(playerObject);
				playerObject = null;
			}
		}

		// VR video plays in landscape.
		protected void saveStates() {
			savedOrientation = Screen.orientation;
			statesSaved = true;
			Screen.orientation = ScreenOrientation.LandscapeLeft;
		}

		// Unload runs also before any Show, so only a saved state is put back.
		protected void restoreStates() {
			if (statesSaved) {
				Screen.orientation = savedOrientation;
				statesSaved = false;
			}
		}
	}
}
