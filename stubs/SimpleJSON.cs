// Stand-in for the SimpleJSON library: the members the SDK calls, with parsing handed to
// System.Text.Json.
using System.Text.Json;

namespace SimpleJSON {
	public static class JSON {
		public static JSONNode Parse(string text) {
			return new JSONNode(JsonDocument.Parse(text).RootElement);
		}
	}

	public class JSONNode {
		// default(JsonElement) has ValueKind Undefined: a key that is missing.
		private JsonElement element;

		public JSONNode(JsonElement element) {
			this.element = element;
		}

		// A missing key gives a node that equals null and can be indexed again.
		public JSONNode this[string key] {
			get {
				JsonElement child;
				if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out child)) {
					return new JSONNode(child);
				}
				return new JSONNode(default(JsonElement));
			}
		}

		private string Value {
			get {
				switch (element.ValueKind) {
					case JsonValueKind.Undefined:
					case JsonValueKind.Null:
						return null;
					case JsonValueKind.String:
						return element.GetString();
					default:
						return element.GetRawText();
				}
			}
		}

		public int AsInt {
			get {
				int value;
				int.TryParse(Value, out value);
				return value;
			}
		}

		public bool AsBool {
			get {
				bool value;
				bool.TryParse(Value, out value);
				return value;
			}
		}

		public static explicit operator string(JSONNode node) {
			return node.Value;
		}

		public static bool operator ==(JSONNode node, object other) {
			if (other == null) {
				return (object)node == null || node.Value == null;
			}
			return ReferenceEquals(node, other);
		}

		public static bool operator !=(JSONNode node, object other) {
			return !(node == other);
		}

		public override bool Equals(object other) {
			return this == other;
		}

		public override int GetHashCode() {
			return element.GetHashCode();
		}
	}
}
