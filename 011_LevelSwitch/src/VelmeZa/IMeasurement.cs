/*
 * A measurement contract: a start time plus a sink for text lines.
 */
using System;

namespace VelmeZa
{
    public interface IMeasurement
    {
        DateTime StartTime { get; }
        void WriteLine(string line);
    }
}
