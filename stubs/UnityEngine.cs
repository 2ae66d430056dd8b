// Stand-in for the Unity engine, the SDK's host: only the members the SDK calls, plus Host, the
// engine's frame loop that a game (the example, the tests) drives by hand.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;

namespace UnityEngine {
	public class Object {
		internal bool destroyed;

		/// <summary>
		/// This stub only flags the object, and RunFrame drops it at the start of the next frame;
		/// Unity also destroys a GameObject's components and makes the object compare equal to
		/// null.
		/// </summary>
		public static void Destroy(Object obj) {
			obj.destroyed = true;
		}
	}

	public class GameObject : Object {
		internal static List<GameObject> all = new List<GameObject>();
		internal List<Component> components = new List<Component>();
		internal bool active = true;

		public GameObject() {
			all.Add(this);
		}

		/// <summary>
		/// This stub ignores the name, while Unity sets it on the object.
		/// </summary>
		public GameObject(string name) : this() {
		}

		public T AddComponent<T>() where T : Component, new() {
			T component = new T();
			component.gameObject = this;
			components.Add(component);
			Host.Call(component, "Awake");
			return component;
		}

		public void SetActive(bool value) {
			active = value;
		}
	}

	public class Component : Object {
		public GameObject gameObject;
	}

	public class Coroutine {
		internal MonoBehaviour owner;
		internal IEnumerator routine;
	}

	public class MonoBehaviour : Component {
		public Coroutine StartCoroutine(IEnumerator routine) {
			Coroutine coroutine = new Coroutine();
			coroutine.owner = this;
			coroutine.routine = routine;
			if (routine.MoveNext()) {
				Host.coroutines.Add(coroutine);
			}
			return coroutine;
		}
	}

	public static class Host {
		internal static List<Coroutine> coroutines = new List<Coroutine>();
		internal static KeyCode? pressedKey;
		internal static bool tapped;

		// One frame: Update on each live, active GameObject's components, then a step of each coroutine.
		public static void RunFrame() {
			GameObject.all.RemoveAll(delegate(GameObject g) { return g.destroyed; });
			foreach (GameObject g in GameObject.all.ToArray()) {
				foreach (Component component in g.components.ToArray()) {
					if (g.active && !g.destroyed) {
						Call(component, "Update");
					}
				}
			}
			foreach (Coroutine coroutine in coroutines.ToArray()) {
				if (coroutine.owner.gameObject.destroyed || !coroutine.routine.MoveNext()) {
					coroutines.Remove(coroutine);
				}
			}
			pressedKey = null;
			tapped = false;
		}

		// The key counts as pressed during the next frame.
		public static void Press(KeyCode key) {
			pressedKey = key;
		}

		// Mouse button 0 counts as pressed during the next frame.
		public static void Tap() {
			tapped = true;
		}

		internal static void Call(Component component, string message) {
			MethodInfo method = component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (method != null) {
				method.Invoke(component, null);
			}
		}
	}

	public static class Time {
		/// <summary>
		/// A fixed 0.1 s per frame that tests can set, while in Unity the value is read-only and
		/// measured each frame.
		/// </summary>
		public static float deltaTime = 0.1f;
	}

	public enum ScreenOrientation { Portrait, LandscapeLeft }

	public static class Screen {
		public static int width = 1920;
		public static int height = 1080;
		public static ScreenOrientation orientation = ScreenOrientation.Portrait;
	}

	public enum RuntimePlatform { LinuxPlayer, Android }

	public static class Application {
		public static RuntimePlatform platform = RuntimePlatform.LinuxPlayer;
		public static string temporaryCachePath = Path.Combine(Path.GetTempPath(), "UnityTemporaryCache");

		/// <summary>
		/// This stub only logs the URL, while Unity opens it.
		/// </summary>
		public static void OpenURL(string url) {
			Debug.Log("Application.OpenURL: " + url);
		}
	}

	public static class Debug {
		public static void Log(object message) {
			Console.WriteLine(message);
		}
	}

	// GET at once; yielding it in a coroutine waits one frame.
	public class WWW {
		static HttpClient client = new HttpClient();
		public string error;
		public byte[] bytes;

		public WWW(string url) {
			try {
				HttpResponseMessage response = client.GetAsync(url).Result;
				bytes = response.Content.ReadAsByteArrayAsync().Result;
				if (!response.IsSuccessStatusCode) {
					error = (int)response.StatusCode + " " + response.ReasonPhrase;
				}
			} catch (Exception e) {
				error = e.GetBaseException().Message;
			}
		}

		public string text { get { return bytes == null ? null : Encoding.UTF8.GetString(bytes); } }
	}

	public enum KeyCode { Escape }

	public static class Input {
		public static bool GetKeyDown(KeyCode key) {
			return Host.pressedKey == key;
		}

		public static bool GetMouseButtonDown(int button) {
			return button == 0 && Host.tapped;
		}
	}

	public class TextMesh : Component {
		public string text;
	}

	public class RenderTexture {
		public RenderTexture(int width, int height, int depth) {
		}

		/// <summary>
		/// Empty in this stub, while Unity frees the texture's memory.
		/// </summary>
		public void Release() {
		}
	}
}

namespace UnityEngine.Video {
	public class VideoPlayer : Component {
		public delegate void EventHandler(VideoPlayer source);
		public delegate void ErrorEventHandler(VideoPlayer source, string message);
		public event EventHandler prepareCompleted;
		public event EventHandler loopPointReached;
		public event ErrorEventHandler errorReceived;

		public string url;
		public RenderTexture targetTexture;
		public bool isPlaying;
		public double time;
		public double length;
		bool preparing;

		// As in the engine, preparing finishes on a later frame.
		public void Prepare() {
			preparing = true;
		}

		public void Play() {
			isPlaying = true;
		}

		public void Stop() {
			isPlaying = false;
			time = 0;
		}

		void Update() {
			if (preparing) {
				preparing = false;
				try {
					length = ReadLength(File.ReadAllBytes(new Uri(url).LocalPath));
				} catch (Exception e) {
					if (errorReceived != null) { errorReceived(this, e.Message); }
					return;
				}
				if (prepareCompleted != null) { prepareCompleted(this); }
			} else if (isPlaying) {
				time = Math.Min(time + Time.deltaTime, length);
				if (time >= length) {
					isPlaying = false;
					if (loopPointReached != null) { loopPointReached(this); }
				}
			}
		}

		// The movie header (mvhd) holds the timescale and the duration in its units.
		static double ReadLength(byte[] data) {
			for (int i = 4; i + 32 <= data.Length; i++) {
				if (Encoding.ASCII.GetString(data, i, 4) == "mvhd") {
					bool longFields = data[i + 4] == 1;
					int at = i + (longFields ? 24 : 16);
					long duration = 0;
					for (int b = 0; b < (longFields ? 8 : 4); b++) {
						duration = duration * 256 + data[at + 4 + b];
					}
					return duration / (double)((data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3]);
				}
			}
			throw new InvalidDataException("No mvhd box");
		}
	}
}
