/*
 * Maps each signal's full name to its value as a float.
 */
using System.Collections.Generic;

namespace RemoteMonitoring
{
    public class SignalImage : Dictionary<string, float>
    {
    }
}
