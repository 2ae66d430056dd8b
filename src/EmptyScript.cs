using UnityEngine;

namespace BellaVan {
	// Hosts coroutines for classes that are not MonoBehaviours.
	public class EmptyScript : MonoBehaviour {
	}
}
