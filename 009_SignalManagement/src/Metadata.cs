/*
 * One named metadata entry; nothing here checks that Value matches Type.
 */
using System;

namespace SignalManagement
{
    public class Metadata : IMetadata
    {
        public string Name { get; set; }
        public Type Type { get; set; }
        public object Value { get; set; }
    }
}
