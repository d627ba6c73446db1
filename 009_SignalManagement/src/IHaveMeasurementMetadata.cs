/*
 * Contract for objects that expose their metadata as a sequence of strings.
 */
using System.Collections.Generic;

namespace SignalManagement
{
    public interface IHaveMeasurementMetadata
    {
        IEnumerable<string> GetMetadata();
    }

}
