using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PcgPacket
{
    // One packet per WebSocket text message: the JSON of its public properties plus "Type", the class name.
    public class WebSocketPacket
    {
        public int Index { get; set; }

        public void AnswerTo(int index)
        {
            Index = index;
        }

        public string ToJson()
        {
            var json = JObject.FromObject(this);
            // FromJson reads this name back, so every packet class must sit in the PcgPacket
            // namespace.
            json.AddFirst(new JProperty("Type", GetType().Name));
            return json.ToString(Formatting.None);
        }

        public static WebSocketPacket FromJson(string text)
        {
            var json = JObject.Parse(text);
            // An unknown or missing Type throws here rather than giving null.
            return (WebSocketPacket)json.ToObject(Type.GetType("PcgPacket." + (string)json["Type"], true));
        }
    }
}
