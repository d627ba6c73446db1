/*
 * Converts signal images to and from JSON text with Json.NET, so each signal name becomes a
 * property holding a number.
 */
using Newtonsoft.Json;

namespace RemoteMonitoring
{
    public class SignalImageSerializer
    {
        public string Serialize(SignalImage image)
        {
            return JsonConvert.SerializeObject(image);
        }

        public SignalImage Deserialize(string json)
        {
            return JsonConvert.DeserializeObject<SignalImage>(json);
        }
    }
}
