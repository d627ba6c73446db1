using System;

namespace Dorravel.Pellelix.DBusWrapper
{
    /// <summary>
    /// General <see cref="Exception"/> for errors that occurs in the DBus driver.
    /// </summary>
    public class DBusException : Exception
    {
        /// <summary>
        /// Base of the typed driver errors, so catching it also catches the API, hardware and
        /// acknowledge exceptions. checkResult throws it directly for nonzero codes that fit
        /// neither the API nor the hardware range.
        /// </summary>
        public DBusException() { }
        public DBusException(string message) : base(message) { }
        public DBusException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// General <see cref="Exception"/> for errors that occurs due to wrong usage of the API.
    /// </summary>
    public class ApiDBusException : DBusException
    {
        /// <summary>
        /// checkResult throws this for result codes strictly between 0x1000 and 0x2000.
        /// </summary>
        public ApiDBusException() { }
        public ApiDBusException(string message) : base(message) { }
        public ApiDBusException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// General <see cref="Exception"/> for errors that occurs with the hardware.
    /// </summary>
    public class HardwareDBusException : DBusException
    {
        /// <summary>
        /// checkResult throws this for result codes of 0x2000 and above.
        /// </summary>
        public HardwareDBusException() { }
        public HardwareDBusException(string message) : base(message) { }
        public HardwareDBusException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// <see cref="Exception"/> for errors that are related to refuse from comm partner.
    /// </summary>
    public class AcknowledgeDBusException : DBusException
    {
        public AcknowledgeDBusException() { }
        public AcknowledgeDBusException(string message) : base(message) { }
        public AcknowledgeDBusException(string message, Exception innerException) : base(message, innerException) { }
    }
}
