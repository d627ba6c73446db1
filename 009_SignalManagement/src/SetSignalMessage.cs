/*
 * Carries a signal name and a new value; the non-generic form fixes the value to int.
 */
namespace SignalManagement
{
    public class SetSignalMessage
    {
        public string Name { get; set; }
        public int Value { get; set; }
    }

    public class SetSignalMessage<T>
    {
        public string Name { get; set; }
        public T Value { get; set; }
    }
}
