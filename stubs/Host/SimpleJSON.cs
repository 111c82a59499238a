// Replacement for the SimpleJSON library that ships with the game, built on System.Text.Json.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace SimpleJSON
{
    public static class JSON
    {
        /// <summary>Returns null when the text is not JSON.</summary>
        public static JSONNode Parse(string text)
        {
            try
            {
                using (JsonDocument document = JsonDocument.Parse(text))
                {
                    return new JSONNode(document.RootElement.Clone());
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    public class JSONNode
    {
        private readonly JsonElement element;

        internal JSONNode(JsonElement element)
        {
            this.element = element;
        }

        public bool IsObject => element.ValueKind == JsonValueKind.Object;

        public IEnumerable<string> Keys =>
            IsObject ? element.EnumerateObject().Select(property => property.Name) : Enumerable.Empty<string>();

        public string Value => element.ToString();

        /// <summary>Returns null for an absent key or a node that is not an object.</summary>
        public JSONNode this[string key] =>
            IsObject && element.TryGetProperty(key, out JsonElement value) ? new JSONNode(value) : null;
    }
}
