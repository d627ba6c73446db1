/*
 * Maps each alarm key to a boolean state, sent as one JSON object.
 */
using System.Collections.Generic;

namespace RemoteMonitoring
{
    public class AlarmImage : Dictionary<string, bool>
    {
    }
}
