// Stand-in for SimpleJSON (a JSON node tree), over Newtonsoft.Json.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string text) => new JSONNode(JToken.Parse(text));
    }

    /// <summary>Missing keys and indices give null.</summary>
    public class JSONNode
    {
        readonly JToken token;

        internal JSONNode(JToken token)
        {
            this.token = token;
        }

        public JSONNode this[string key] => token is JObject o && o.TryGetValue(key, out var t) ? new JSONNode(t) : null;
        public JSONNode this[int index] => token is JArray a && index >= 0 && index < a.Count ? new JSONNode(a[index]) : null;
        public int Count => token is JContainer c ? c.Count : 0;
        public string Value => token.Type == JTokenType.String ? (string)token : token is JValue v && v.Value != null ? token.ToString(Formatting.None) : "";
        public int AsInt => token.Type == JTokenType.Integer || token.Type == JTokenType.Float ? (int)(double)token : int.TryParse(Value, out int i) ? i : 0;
        public float AsFloat => token.Type == JTokenType.Integer || token.Type == JTokenType.Float ? (float)token : float.TryParse(Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f) ? f : 0f;
        public bool AsBool => token.Type == JTokenType.Boolean ? (bool)token : bool.TryParse(Value, out bool b) && b;
        public override string ToString() => token.ToString(Formatting.None);
    }
}
