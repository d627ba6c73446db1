/*
 * Converts alarm images to and from JSON text with Json.NET, so each alarm key becomes a JSON
 * property holding a boolean.
 */
using Newtonsoft.Json;

namespace RemoteMonitoring
{
    public class AlarmImageSerializer
    {
        public string Serialize(AlarmImage image)
        {
            return JsonConvert.SerializeObject(image);
        }

        public AlarmImage Deserialize(string json)
        {
            return JsonConvert.DeserializeObject<AlarmImage>(json);
        }
    }
}
