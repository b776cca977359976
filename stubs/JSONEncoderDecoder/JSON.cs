// Stands in for the JSONEncoderDecoder.JSON library the game shipped as source: JsonDecode reads JSON text with
// System.Text.Json into the same shapes: objects as Hashtable, arrays as ArrayList, numbers as float, strings,
// bools and null. It returns null when the text is not JSON.
using System.Collections;
using System.Text.Json;

namespace JSONEncoderDecoder
{
    public static class JSON
    {
        public static object JsonDecode(string json)
        {
            try
            {
                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    return Decode(document.RootElement);
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static object Decode(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    Hashtable table = new Hashtable();
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        table[property.Name] = Decode(property.Value);
                    }
                    return table;
                case JsonValueKind.Array:
                    ArrayList list = new ArrayList();
                    foreach (JsonElement item in element.EnumerateArray())
                    {
                        list.Add(Decode(item));
                    }
                    return list;
                case JsonValueKind.Number:
                    return element.GetSingle();
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }
    }
}
