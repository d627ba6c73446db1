using System;
using System.Runtime.InteropServices;

namespace Dorravel.Pellelix.DBusWrapper
{
    #region DBusDrv.dll DBusResult

    //! Return codes for WINRET dbusXXX( )
    public enum DBusResult
    {
        /// <summary>
        /// Only Success and NoFrameAvailable are normal. A receive loop should treat
        /// NoFrameAvailable as an empty queue, not as a failure.
        /// </summary>
        Success = 0x0000, //!< [Normal return code]
        NoFrameAvailable = 0x0001, //!< [Normal return code] No frames to receive
        /// <summary>
        /// Error codes are grouped by high byte: 0x10xx argument and handle, 0x18xx port mode and
        /// version, 0x19xx internal transfer, 0x20xx port open, 0x28xx reported by the device.
        /// </summary>
        Error = 0x0100, //!< [Error return code] unspecified Error
        InvalidArgument = 0x1000, //!< [Error return code] Invalid argument received
        TxBufferFull = 0x1001, //!< [Error return code] The message send buffer is full
        InvalidHandle = 0x1002, //!< [Error return code] Invalid port handle
        PortNotOpened = 0x1800, //!< [Error return code] The specified serial port is not opened
        InvalidMode = 0x1801, //!< [Error return code] Invalid mode is chosen for serial port
        /// <summary>
        /// Sits in the 0x18xx group alongside the port and mode errors.
        /// </summary>
        FirmwareVersionMismatch = 0x1802, // Firmware is outdated
        InternalError = 0x1900, //!< [Error return code] Internal Error (should never occur)
        InternalErrorSendBufferOverflow = 0x1901, //!< [Error return code] Internal send buffer is full (should never occur)
        InternalErrorUsbWrite = 0x1902, //!< [Error return code] Internal Error in data transmission to PD6
        InternalErrorAnswerTimeout = 0x1903, //!< [Error return code] PD6 didn't answer
        InternalErrorInvalidAnswer = 0x1904, //!< [Error return code] PD6 answered with an invalid answer or with an invalid size
        InternalErrorInvalidAnswerCode = 0x1905, //!< [Error return code] Internal Error (app layer): PD6 answered with an invalid answer code
        InternalErrorInvalidAnswerSize = 0x1906, //!< [Error return code] Internal Error (app layer): PD6 answered with an invalid size
        InternalErrorSizeMismatch = 0x1907, // Unexpected data length returned
        /// <summary>
        /// These codes arise while opening a port, before any handle exists.
        /// </summary>
        PortNotFound = 0x2000, //!< [Error return code] Serial port could not be found
        PortAlreadyLocked = 0x2001, //!< [Error return code] Requested serial port is locked by another instance
        PortSetCommFailed = 0x2002, //!< [Error return code] CommState could not be set
        PowerModuleNotInstalled = 0x2400, //!< [Error return code] Power module not installed
        /// <summary>
        /// 0x2800–0x2803 are states reported by the device itself, not failures of the call's
        /// arguments.
        /// </summary>
        ErrorReportedByFirmware = 0x2800, //!< [Error return code] The device reported an error: "Error reported by firmware" (See DESA.exe -> Board Info -> Error Code)
        ErrorWatchdogReset = 0x2801, //!< [Error return code] The device reported an error: "A Watchdog reset happened" (See DESA.exe -> Board Info -> Error Code)
        ErrorHardwareReset = 0x2802, //!< [Error return code] The device reported an error: "A Hardware reset happened" (See DESA.exe -> Board Info -> Error Code)
        ErrorSoftwareReset = 0x2803, //!< [Error return code] The device reported an error: "A Software reset happened" (See DESA.exe -> Board Info -> Error Code)
        /// <summary>
        /// Values must stay equal to the native codes, because results are returned straight from
        /// the DLL.
        /// </summary>
        InvalidFirmware = 0x3000 //!< [Error return code] Firmware is invalid/corrupt
    }

    #endregion

    #region DBusDrv.dll DBusPortId

    //!
    //! \brief Ports supported by the driver for dbusOpenPort() requiring Baud rate information (9600 default baud rate after Open)
    //!
    public enum DBusPortId
    {
        /// <summary>
        /// Serial ports use their number directly: COM5 is 5.
        /// </summary>
        COM1 = 1, //!< [DBus port] - Supported Port number for Rs232
        COM2 = 2, //!< [DBus port] - Supported Port number for Rs232
        COM3 = 3, //!< [DBus port] - Supported Port number for Rs232
        COM4 = 4, //!< [DBus port] - Supported Port number for Rs232
        COM5 = 5, //!< [DBus port] - Supported Port number for Rs232
        COM6 = 6, //!< [DBus port] - Supported Port number for Rs232
        COM7 = 7, //!< [DBus port] - Supported Port number for Rs232
        COM8 = 8, //!< [DBus port] - Supported Port number for Rs232
        COM9 = 9, //!< [DBus port] - Supported Port number for Rs232
        COM10 = 10, //!< [DBus port] - Supported Port number for Rs232
        COM11 = 11, //!< [DBus port] - Supported Port number for Rs232
        COM12 = 12, //!< [DBus port] - Supported Port number for Rs232
        COM13 = 13, //!< [DBus port] - Supported Port number for Rs232
        COM14 = 14, //!< [DBus port] - Supported Port number for Rs232
        COM15 = 15, //!< [DBus port] - Supported Port number for Rs232
        COM16 = 16, //!< [DBus port] - Supported Port number for Rs232
        /// <summary>
        /// USB ports are 0x100 plus the index: USB10 is 0x10A. The value is passed unchanged to
        /// dbusOpenPort.
        /// </summary>
        USB1 = 0x101, //!< [DBus port] - Supported Port number for USB
        USB2 = 0x102, //!< [DBus port] - Supported Port number for USB
        USB3 = 0x103, //!< [DBus port] - Supported Port number for USB
        USB4 = 0x104, //!< [DBus port] - Supported Port number for USB
        USB5 = 0x105, //!< [DBus port] - Supported Port number for USB
        USB6 = 0x106, //!< [DBus port] - Supported Port number for USB
        USB7 = 0x107, //!< [DBus port] - Supported Port number for USB
        USB8 = 0x108, //!< [DBus port] - Supported Port number for USB
        USB9 = 0x109, //!< [DBus port] - Supported Port number for USB
        USB10 = 0x10A, //!< [DBus port] - Supported Port number for USB
        USB11 = 0x10B, //!< [DBus port] - Supported Port number for USB
        USB12 = 0x10C, //!< [DBus port] - Supported Port number for USB
        USB13 = 0x10D, //!< [DBus port] - Supported Port number for USB
        USB14 = 0x10E, //!< [DBus port] - Supported Port number for USB
        USB15 = 0x10F, //!< [DBus port] - Supported Port number for USB
        USB16 = 0x110 //!< [DBus port] - Supported Port number for USB
    }

    #endregion

    #region DBusDrv.dll DBusPortFlags

    //!
    //! \brief DBus port flags (refer to dbusOpenPort())
    //!
    [
        Flags]
    public enum DBusPortFlags
    {
        /// <summary>
        /// Marked Flags, so options are combined with bitwise OR, for example NoCollision |
        /// Baud19200 is 0x41.
        /// </summary>
        NoFlags = 0x00000000, //!< No flags specified (\b default)
        NoCollision = 0x00000001, //!< DBus-conform collision detection enabled
        ClearRxQueueBeforeSend = 0x00000002, //!< Clear Rx-Queue before sending
        Crc8 = 0x00000004, //!< Unused - reserved for future use / CRC8 modus on
        /// <summary>
        /// Each baud rate is its own bit from 0x08 to 0x80. The baud bits have no effect on a USB
        /// channel.
        /// </summary>
        Baud2400 = 0x00000008, //!< Baudrate 2400 Baud (does not apply for USB DBus channel)
        Baud4800 = 0x00000010, //!< Baudrate 4800 Baud (does not apply for USB DBus channel)
        Baud9600 = 0x00000020, //!< Baudrate 9600 Baud (\b default, does not apply for USB DBus channel)
        Baud19200 = 0x00000040, //!< Baudrate 19200 Baud (does not apply for USB DBus channel)
        Baud38400 = 0x00000080, //!< Baudrate 38400 Baud (does not apply for USB DBus channel)
        RetryAfterMissingAck = 0x00000100, //!< Disable Retry-Handling
        /// <summary>
        /// RtsLow and DtrHigh act only on serial lines.
        /// </summary>
        RtsLow = 0x00000200, // Sets the Request-To-Send bit to low (in RS232 mode only)
        DtrHigh = 0x00000400, // Sets the Data-Terminal-Ready bit to high (in RS232 mode only)
    }

    #endregion

    #region DBusDrv.dll DBusPortState

    //!
    //! \brief Enumeration of port states (refer to dbusGetPortState())
    //!
    public enum DBusPortState
    {
        /// <summary>
        /// Not marked Flags, so a state is one whole code and RxOverflow is compared as 0x10.
        /// </summary>
        Invalid = 0, //!< Invalid state (should never occur
        Idle = 1, //!< Port is idle, opened
        TxOngoing = 2, //!< Transmission ongoing
        RxOngoing = 3, //!< Reception ongoing
        RxOverflow = 0x10 //!< Reception overflow
    }

    #endregion

    #region DBusDrv.dll DBusProtocolMode

    //!
    //! \brief Protocol modes (refer to dbusSetProtocolMode())
    //!
    public enum DBusProtocolMode
    {
        /// <summary>
        /// Values 1 and 2 match the modes that dbusSetProtocolMode expects.
        /// </summary>
        DBusMode = 1, //!< Standard mode, DBus frames
        RawMode = 2 //!< Raw mode, bytewise communication
    }

    #endregion

    #region DBusDrv.dll DBusParityType

    //!
    //! \brief Parity types (refer to dbusSetParityType())
    //!
    public enum DBusParityType
    {
        /// <summary>
        /// Values 0–2 match the codes dbusSetParityType is documented to accept.
        /// </summary>
        NoParity = 0, //!< No parity
        OddParity = 1, //!< Odd parity
        EvenParity = 2 //!< Even parity
    }

    #endregion

    #region DBusDrv.dll UdaNVMemSlot

    //!
    //! \brief NV-MEM slots (refer to dbusReadNVMemSlot() and dbusWriteNVMemSlot())
    //!
    public enum UdaNVMemSlot : ushort
    {
        /// <summary>
        /// Backed by ushort to match the wSlotId parameter of the NV-MEM read and write calls.
        /// </summary>
        UserSlot0 = 0,
        UserSlot1 = 1,
        UserSlot2 = 2,
        UserSlot3 = 3,
        /// <summary>
        /// Slots 4–6 carry fixed meanings, while 0–3 are free user slots.
        /// </summary>
        MainSubNode = 4,
        PowerOnOff = 5,
        AddBackOffTime = 6
    }

    #endregion

    #region PD6Driver.dll PD6AckType

    //!
    //! \brief Type of acknowledge
    //!
    public enum DBusAckType
    {
        /// <summary>
        /// 10, 3 and 7 are the same numbers dbusSendRawCmdDblBuffered takes as acknowledge to
        /// expect. "Don't care" (0) has no member and is passed as a plain byte.
        /// </summary>
        AckOk = 10, // < [DBus Ack Type] - Acknowledge string for DBus-protocol ("OK")
        AckBusy = 3, // < [DBus Ack Type] - Acknowledge string for DBus-protocol ("BC")
        AckWrong = 7, // < [DBus Ack Type] - Acknowledge string for DBus-protocol ("WM")
        /// <summary>
        /// 0x10–0x13 are produced on this side, not received as acknowledge strings.
        /// </summary>
        ErrorTimeout = 0x10, // < [DBus Ack Type] - Acknowledge type to indicate internal error (no acknowledge string). dbusSendFrame() generates no acknowledge in this case
        ErrorTxCollision = 0x11, //!< [DBus Ack Type] - Acknowledge type to indicate internal error (no acknowledge string). dbusSendFrame() generates no acknowledge in this case
        ErrorAckCollision = 0x12, //!< [DBus Ack Type] - Acknowledge type to indicate internal error (no acknowledge string). dbusSendFrame() generates no acknowledge in this case
        ErrorRxCollision = 0x13 //!< [DBus Ack Type] - Acknowledge type to indicate internal error (no acknowledge string). dbusSendFrame() generates no acknowledge in this case
    }

    #endregion

    #region DBusDrv.dll DBusFrameInfoFlags

    //!
    //! \brief Frame info flags for received DBus messages
    //!
    [
        Flags]
    internal enum DBusFrameInfoFlags
    {
        /// <summary>
        /// AllValid is the OR of the five field bits: 0x01 | 0x02 | 0x04 | 0x08 | 0x10 is 0x1F.
        /// </summary>
        AllValid = 0x0000001F, // All fields are valid
        /// <summary>
        /// Test a field's bit before reading that field of DBusFrameInfo.
        /// </summary>
        TargetAddress = 0x00000001, //!< [DBus message flag] -  The field targetAddress is valid
        AckType = 0x00000002, //!< [DBus message flag] -  The field ackType is valid
        AckCommPartner = 0x00000004, //!< [DBus message flag] -  The field ackCommPartner is valid
        MessageSize = 0x00000008, //!< [DBus message flag] -  The field messageSize is valid
        Checksum = 0x00000010 //!< [DBus message flag] -  The field checksum is valid
    }

    #endregion

    /// <summary>
    /// DBus port
    /// </summary>
    internal struct DBusPortInfo
    {
        /// <summary>
        /// C# structs default to sequential layout, so field order here must match the native
        /// structure.
        /// </summary>
        public uint portInfoSize;

        /// <summary>
        /// Inlined as a fixed 64-character buffer. Longer text is cut off when marshaled.
        /// </summary>
        [
            MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string portText;

        public uint portLocked;
        /// <summary>
        /// An int-sized enum, so it takes the same four bytes as a uint.
        /// </summary>
        public DBusPortId portId;
    }

    internal struct DBusFrameInfo
    {
        /// <summary>
        /// Field order and sizes must match the native frame info. The enum fields occupy four
        /// bytes each.
        /// </summary>
        public uint frameInfoSize; //!< [DBus frame info] - The size of the structure
        public DBusFrameInfoFlags flags; //!< [DBus frame info] - Flags, specifying which field of the structure are valid
        public uint targetAddress; //!< [DBus frame info] - The target address of the Frame
        /// <summary>
        /// Read only when the AckType flag is set.
        /// </summary>
        public DBusAckType ackType; //!< [DBus frame info] - The type of the received AnswerCode
        public uint ackCommPartner; //!< [DBus frame info] - The Id of the Communication Partner who sent the Ack
        public uint messageSize; //!< [DBus frame info] - The size of the message
        public uint checksum; //!< [DBus frame info] - The checksum of the received Frame
    }

    internal struct DBusBufferEntry
    {
        /// <summary>
        /// The frame info is embedded by value, so its layout is part of this entry's layout.
        /// </summary>
        public DBusFrameInfo info; //!< [DBus buffered entry] - The frame info
        /// <summary>
        /// The array must hold exactly 256 elements when marshaled. Another length makes marshaling
        /// throw.
        /// </summary>
        [
            MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] message; //!< [DBus buffered entry] - The messagebuffer
        public uint timestampFrame; //!< [DBus buffered entry] - The Timestamp when the frame or the timeout occurred
        public uint timestampACK; //!< [DBus buffered entry] - The Timestamp when the Ack arrived
    }

    //!
    //! \brief Callback for listening to DBus transmission and reception
    //!
    //! \param portHandle The handle of the port
    //! \param bufferEntry The buffer entry of the sent or received message
    //! \param userData User defined data (was given on registration)
    //!
    internal delegate
        void DBusCallback(uint portHandle, ref DBusBufferEntry bufferEntry, uint userData);

    /// <summary>
    /// Eight single bytes in sequence, so the native structure is 8 bytes with no padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DBusBoardInfo
    {
        public byte
            byBoardType; // Board type                                                    - DEFINITION_xxx (10 for DBusPm, 251 for Frontend)

        public byte byBoardSubType; // Board sub-type

        /// <summary>
        /// Firmware 1.7 reads as major 1, minor 7.
        /// </summary>
        public byte
            byFwVersionMajor; // Firmware version - major (e.g. 1 when firmware version 1.7 is this board)

        public byte
            byFwVersionMinor; // Firmware version - minor (e.g. 7 when firmware version 1.7 is in this board)

        public byte byHwVersionMajor; // Hardware version - major
        public byte byHwVersionMinor; // Hardware version - minor
        public byte byStatus; // Status (DBus Board in boot-modus)
        public byte byOptions; // Options (not used yet)
    }

    #region DBusDrv.dll DBusRawByteFlags

    /// <summary>
    /// Additional byte value in raw-mode
    /// See chapter 'dbusReadRaw' about how to use
    /// </summary>
    [
        Flags]
    internal enum DBusRawByteFlags : byte
    {
        /// <summary>
        /// Byte-sized Flags: several error bits can be set on one received byte.
        /// </summary>
        ParityError = 0x01, // The byte was received with a parity error
        FramingError = 0x02, // The byte was received with a framing error
        OverflowError = 0x04, // The byte was received with an overflow error
        /// <summary>
        /// When this bit is set, a timestamp follows the byte, so a reader must check it before
        /// stepping to the next byte.
        /// </summary>
        TsAvailable = 0x80 // The receive time of this byte follows (4 bytes behind this flags-byte describe the time in ms, when the byte was received)
    }

    #endregion

    /// <summary>
    /// Additional byte value in raw-mode
    /// </summary>
    internal struct DBusRawByte
    {
        /// <summary>
        /// Sequential layout: two bytes, two bytes of padding, then the uint at offset 4, giving 8
        /// bytes.
        /// </summary>
        public DBusRawByteFlags byFlags; // Flags for the byte
        public byte byData; // The received data byte
        public uint dwTimeStamp; // The time the byte was received (in ms since instance created)
    }

    #region DBusDrv.dll Drv

    /// <summary>
    /// Declarations of the native DBusDrv.dll entry points. A delegate passed to dbusSetCallback
    /// must stay referenced in managed code until it is deregistered, because the function pointer
    /// alone does not keep it from being collected.
    /// </summary>
    internal static class DBusDrv
    {
        //! \defgroup dbusFunctions Exported DLL-Functions
        //! @{

        //!
        //! \brief Specifies the dll representing the dbus driver
        //!

        const string dbusDrvDll = "DBusDrv.dll";
        //!
        //! \brief Returns the API version of the DBusDrv.dll.
        //!
        //! \param retApiVersion Contains the version number (compare: DBUSDRV_API_VERSION).
        //!
        //! \return Error code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusGetApiVersion(ref uint retApiVersion);

        //! 
        //! \brief Get the version of the DBusDrv.dll.
        //! 
        //! \param retVersionMajor Contains the major version 
        //! \param retVersionMinor Contains the minor version
        //! \param retVersionBuild Contains the build version
        //!
        //! \return Error code (DBUS_OK is returned if operation was successfull)
        //! 
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusGetVersion(ref uint retVersionMajor, ref uint retVersionMinor,
            ref uint retVersionBuild);

        //!
        //! \brief Returns the count of available ports.
        //!
        //! \param retCount Contains the port count after successful execution.
        //!
        //! \return Error code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusGetAvailablePortCount(ref uint retCount);

        //!
        //! \brief Returns the available ports.
        //!
        //! Each index contains one port information structure which can be accessed.
        //!
        //! \param index The port info/port index.
        //! \param portInfo The port info structure where the information for a available port are stored.
        //!
        //! \return Error code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        internal static extern DBusResult dbusGetAvailablePort(uint index, ref DBusPortInfo portInfo);

        //!
        //! \brief Open the specified DBus port.
        //!
        //! This is one of the first functions that should be called when using the dbus driver. Use dbusGetAvailablePortCount() and dbusGetAvailablePort() to find what ports are available.
        //!
        //! \param portId The port Id to open. @ref CommonPortId
        //! \param portCommPartner The communication partner id for this port connection (Theoretically any value is usable, but 0xFF is recommend)
        //! \param flags Special port flags @see DBusPortFlags
        //! \param retPortHandle Contains the port handle after successful execution.
        //!
        //! \return Error code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusOpenPort(DBusPortId portId, uint portCommPartner,
            DBusPortFlags flags, ref uint retPortHandle);

        //!
        //! \brief Sends a frame
        //!
        //! The function returns an AckOk after handling the frame, but not forwarding the acknowledgment itself.
        //!
        //! \param portHandle The port handle
        //! \param targetAddress The target address
        //! \param messageData Buffer holding the message data 
        //! \param messageDataSize The length of the message
        //!
        //! \return Error code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusSendFrame(uint portHandle, uint targetAddress, byte[] messageData, uint messageDataSize);

        #region dbusAbortTransmission

        //!
        //! \brief Terminates a rs232 configuration-driven transmission.
        //!
        //! \param portHandle The port handle
        //!
        //! \return Error code (DBUS_OK is returned if operation was successfull)
        //!
        //! \attention Currently only the RS232 mode is supported. The USB mode is reserved for future use.
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusAbortTransmission(uint portHandle);

        #endregion

        #region dbusGetFrameInfo

        //!
        //! \brief Returns the frame info of the next available received frame.
        //!
        //! \param portHandle The port handle
        //! \param frameInfo Buffer holding the frame info (the dbus frame itself is already skipped and the frame can be dequeued out of the receive/monitor queue)
        //!
        //! \return Error Code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        internal static extern DBusResult dbusGetFrameInfo(uint portHandle, ref DBusFrameInfo frameInfo);

        #endregion

        #region dbusGetFrameData

        //!
        //! \brief Returns the frame data for the next available frame.
        //!
        //! \param portHandle The port handle
        //! \param messageBuffer Buffer holding the message data (the dbus frame itself is already skipped and the frame can be dequeued out of the receive/monitor queue)
        //! \param messageBufferSize The length of the buffer
        //! \param retCopyCount The count of copied bytes
        //!
        //! \return Error Code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusGetFrameData(uint portHandle, [
            Out] byte[] messageBuffer,
            uint messageBufferSize, ref uint retCopyCount);

        #endregion

        #region dbusGetPortState

        //!
        //! \brief Returns the current port state.
        //!
        //! \param portHandle The port handle
        //! \param retState Buffer for port state (@see dbusOpenPort)
        //!
        //! \return Error Code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusGetPortState(uint portHandle, ref DBusPortState retState);

        #endregion

        #region dbusSetCallback

        //!
        //! \brief Registers or deregisters DBus functions for sending and receiving frames with callbacks
        //!
        //! To deregister the callback for either sent or received frames, set the NULL pointer. Each callbacks is so long alive, until DeRegistrated
        //!
        //! \param portHandle The port handle
        //! \param onSendCallback The callback function listening for sent messages
        //! \param onReceiveCallback The callback function listening for received messages
        //! \param userData User data passed back in the callback
        //!
        //! \return Error Code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusSetCallback(uint portHandle,
            DBusCallback onSendCallback, DBusCallback onReceiveCallback, uint userData);

        #endregion

        #region dbusSetSendRetry

        //!
        //! \brief Enables the DLL to handle retries automatically during transmission of frames.
        //!
        //! If enabled, the function dbusSendFrame() waits for a Ack, if none was received it will automatically
        //! resend the frame a second time. If no Ack is received after the second transmission, then the frame is passed to the
        //! application marked as 'timeout'
        //!
        //! \param portHandle The port handle
        //! \param sendRetry Send retry count
        //!
        //! \attention Currently not supported by firmware version
        //!
        //! \return Error Code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusSetSendRetry(uint portHandle, uint sendRetry);

        #endregion

        #region dbusGetPortHandle

        //!
        //! \brief Returns the port handle
        //!
        //! \param portHandle The port handle
        //! \param retCommHandle Buffer for comm port handle
        //!
        //! \return Error code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusGetPortHandle(uint portHandle, ref uint retCommHandle);

        #endregion

        #region dbusClosePort

        //!
        //! \brief Closes a DBus port.
        //!
        //! This is one of the last functions that should be called when using the dbus comm.
        //!
        //! \param portHandle The port handle
        //!
        //! \return Error code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusClosePort(uint portHandle);

        #endregion

        #region dbusSetSimulatedDevices

        //!
        //! \brief Set devices in a DBus topology to be simulated or not in the context of an infoMemberScan()
        //!
        //! \param portHandle       The port handle
        //! \param wDeviceMask      Simulated device mask:
        //!                         - MSB: Bit 15 = TestHeadUnit; bit 0 = boardAddress(0x401))
        //!                         - LSB: Bit n = (nodeInfo<<4|subInfo) of the device(ZB: bit 14 = (0x11<<4|0x1) = MYhPCB))
        //!                         - Set bit in device mask for device to be simulated (test head and all members that are in scan phase only!)
        //!
        //! \note The switch DBusEntity::setSimulatedDevices() should be used after thr call of DBusEntity::open() and DBusEntity::repeaterIdRequest() for testing of CoAx appliances.
        //!
        //! \return Error code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusSetSimulatedDevices(uint portHandle, ushort wDeviceMask);

        #endregion

        #region dbusSetBaudRate

        //!
        //! \brief Set baud rate.
        //!
        //! \param portHandle The port handle
        //! \param dwBaudRate Value of baud rate in bits/sec.
        //!
        //! \attention Currently not supported by firmware version
        //!
        //! \return Error code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusSetBaudRate(uint portHandle, uint dwBaudRate);

        #endregion

        #region dbusSetProtocolMode

        //!
        //! \brief Set protocol mode (only valid with USB-CDC-Interface)
        //!
        //! \param portHandle   The port handle
        //! \param eProtocolMode Protocol mode (Mode=1: standard, DBus frames, Mode=2: RAW mode, bytewise communication using dbusReadRaw() and dbusWriteRaw)
        //!
        //! \note If a USB-CDC port is opened using an open function (dbusOpenPort), then the following DBus command transmission functions can be used regardless of the interface:
        //!     - dbusSetBaudrate()
        //!     - dbusSendRawCmd()
        //!     - dbusSendRawCmdDblBuffered()
        //!     - dbusWriteRaw()
        //!     - dbusReadRawBlocking()
        //!
        //!    The raw mode can be activated by this function call.
        //!    \n\n
        //!    Reading raw data is possible by calling dbusGetRawBuffer() or dbusReadRawBlocking(). The received bytes contain additional infos in a DBusRawByte structurei (see definition here).
        //!    \n\n
        //!    After an error, the received bytes are removed from the receive queue, starting with the faulty byte and ending with the first byte matching the '0xF8'-mask
        //!
        //! \attention The RAW mode function is available but not fully tested. The new function ids (DBUS_FUNCTION_ID_SET_BAUD_RATE, DBUS_FUNCTION_ID_SET_PROTOCOL_MODE, DBUS_FUNCTION_ID_READ_RAW, DBUS_FUNCTION_ID_READ_RAW_BLOCKING, DBUS_FUNCTION_ID_WRITE_RAW) are currently not supported by PdBus software (Tools, CmdLineInterpreters).
        //!
        //! \return Error code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusSetProtocolMode(uint portHandle, DBusProtocolMode eProtocolMode);

        #endregion

        #region dbusWriteRaw

        //!
        //! \brief Writes pure bytes to a DBus port directly to the firmware.
        //!
        //! The data is using 9bit character and full duplex mode.
        //!
        //! \param portHandle        The port handle
        //! \param pData            The buffer with the raw-data
        //! \param dwNumberOfBytesToWrite   Buffersize of pData
        //!
        //! \attention The RAW mode function is available but not fully tested. The new function ids (DBUS_FUNCTION_ID_SET_BAUD_RATE, DBUS_FUNCTION_ID_SET_PROTOCOL_MODE, DBUS_FUNCTION_ID_READ_RAW, DBUS_FUNCTION_ID_READ_RAW_BLOCKING, DBUS_FUNCTION_ID_WRITE_RAW) are currently not supported by PdBus software (Tools, CmdLineInterpreters).
        //!
        //! \return Error code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusWriteRaw(uint portHandle, byte[] pData,
            uint dwNumberOfBytesToWrite);

        #endregion

        #region dbusReadRaw

        //!
        //! \brief Reads all available pure bytes from a DBus port in the firmware buffer in raw mode.
        //!
        //! \details This command reads may return an empty buffer. In that case (and only in that case)
        //! \details the returned value of pdwNumberOfBytesRead is 0.
        //! \details  In that case, please use 'dbusReadRawblocking()' instead of this function
        //! \details which will perform a blocking read (in contrary to the non-blocking read call) to
        //! \details ensure reception of data before returning to the caller.
        //!
        //! \param portHandle The port handle
        //! \param pBuffer The buffer with the raw-data
        //! \param dwNumberOfBytesToRead Buffersize of pData
        //! \param pdwNumberOfBytesRead Contains the number of bytes read
        //! \param pbParityErrorDetected True, if a received byte contains a parity error
        //!
        //! \attention The RAW mode function is available but not fully tested. The new function ids (DBUS_FUNCTION_ID_SET_BAUD_RATE, DBUS_FUNCTION_ID_SET_PROTOCOL_MODE, DBUS_FUNCTION_ID_READ_RAW, DBUS_FUNCTION_ID_READ_RAW_BLOCKING, DBUS_FUNCTION_ID_WRITE_RAW) are currently not supported by PdBus software (Tools, CmdLineInterpreters).
        //!
        //! \return Error code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusReadRaw(uint portHandle, [
                Out] byte[] pBuffer,
            uint dwNumberOfBytesToRead, ref uint pdwNumberOfBytesRead,
            ref uint pbParityErrorDetected);

        #endregion

        #region dbusReadRawBlocking

        //!
        //! \brief Reads available pure bytes from a DBus port in the firmware buffer in raw mode (blocking read).
        //!
        //! \details This is a version of the 'dbusReadRaw()'-command. As the first uint16-value, a timeout may be passed.
        //! \details If no bytes are available after the timeout(-time) has been expired, then zero bytes will be returned.
        //! \details If at least one byte is available, then the command is returning immediately. This means that the
        //! \details call of this function is blocking the call during the timeout(-period).
        //!
        //! \param portHandle The port handle
        //! \param pBuffer The buffer with the raw-data
        //! \param dwNumberOfBytesToRead Buffersize of pData
        //! \param wTimeout Timeout in milliseconds (i.e. 200 = 200ms)
        //! \param pdwNumberOfBytesRead Contains the number of bytes read
        //! \param pbParityErrorDetected True, if a received byte contains a parity error
        //!
        //! \attention The RAW mode function is available but not fully tested. The new function ids (DBUS_FUNCTION_ID_SET_BAUD_RATE, DBUS_FUNCTION_ID_SET_PROTOCOL_MODE, DBUS_FUNCTION_ID_READ_RAW, DBUS_FUNCTION_ID_READ_RAW_BLOCKING, DBUS_FUNCTION_ID_WRITE_RAW) are currently not supported by PdBus software (Tools, CmdLineInterpreters).
        //!
        //! \return Error code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusReadRawBlocking(uint portHandle, [
                Out] byte[] pBuffer,
            uint dwNumberOfBytesToRead, ushort wTimeout,
            ref uint pdwNumberOfBytesRead, ref uint pbParityErrorDetected);

        #endregion

        #region dbusReadRawTS

        //!
        //! \brief dbusReadRaw() enhanced version with timestamp and flags info
        //!
        //! \details Reads all available pure bytes from a DBus port in the firmware buffer in raw mode. This command reads may return an empty buffer.
        //! \details In that case (and only in that case) the returned value of pdwNumberOfBytesRead is 0. In that case, please use 'dbusReadRawblocking()'
        //! \details instead of this function which will perform a blocking read (in contrary to the non-blocking read call) to ensure reception of data
        //! \details before returning to the caller. The bytes received will be filled into a DBusRawByte structure and each call of this function will
        //! \details return the oldest bytes that haven't been already queried by an earlier call of this function.
        //!
        //! \param portHandle The port handle
        //! \param pBuffer The buffer with the raw-data
        //! \param dwNumberOfBytesToRead Buffersize of pData
        //! \param pdwNumberOfBytesRead Contains the number of bytes read
        //!
        //! \attention The RAW mode function is available but not fully tested. The new function ids (DBUS_FUNCTION_ID_SET_BAUD_RATE, DBUS_FUNCTION_ID_SET_PROTOCOL_MODE, DBUS_FUNCTION_ID_READ_RAW, DBUS_FUNCTION_ID_READ_RAW_BLOCKING, DBUS_FUNCTION_ID_WRITE_RAW) are currently not supported by PdBus software (Tools, CmdLineInterpreters).
        //!
        //! \return Error code (DBUS_OK is returned if operation was successfull)
        //! 
        [
            DllImport(dbusDrvDll)]
        internal static extern DBusResult dbusReadRawTS(uint portHandle, [
                Out] DBusRawByte[] pBuffer,
            uint dwNumberOfBytesToRead, ref uint pdwNumberOfBytesRead);

        #endregion

        #region dbusReadRawBlockingTS

        //!
        //! \brief dbusReadRawBlocking() enhanced version with timestamp and flags info
        //!
        //! This is a version of the 'dbusReadRawTS()'-command. As the first uint16-value, a
        //! timeout may be passed. If no bytes are available after the timeout(-time) has been expired,
        //! then zero bytes will be returned. If at least one byte is available, then the command is returning
        //! immediately. This means that the call of this function is blocking the call during the timeout(-period).
        //!
        //! \param portHandle The port handle
        //! \param pBuffer The buffer with the raw-data
        //! \param dwNumberOfBytesToRead Buffersize of pData
        //! \param wTimeout Timeout in milliseconds (i.e. 200 = 200ms)
        //! \param pdwNumberOfBytesRead The number of bytes read
        //!
        //! \attention The RAW mode function is available but not fully tested. The new function ids (DBUS_FUNCTION_ID_SET_BAUD_RATE, DBUS_FUNCTION_ID_SET_PROTOCOL_MODE, DBUS_FUNCTION_ID_READ_RAW, DBUS_FUNCTION_ID_READ_RAW_BLOCKING, DBUS_FUNCTION_ID_WRITE_RAW) are currently not supported by PdBus software (Tools, CmdLineInterpreters).
        //!
        //! \return Error code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        internal static extern DBusResult dbusReadRawBlockingTS(uint portHandle, [
                Out] DBusRawByte[] pBuffer,
            uint dwNumberOfBytesToRead, ushort wTimeout,
            ref uint pdwNumberOfBytesRead);

        #endregion

        #region dbusSendRawCmdDblBuffered

        //!
        //! \brief Send a command in raw mode through the dbus driver and return the answer immediately as well, but do not return
        //! \brief the 'Ok'-Sequence (or '0xF9' for older hardware) but return that value in the pbyErrorAck-variable, if desired.
        //!
        //! \details Use buffered mode if additional data is in the receive queue of the current port
        //! \details In this mode the data starting with byte '0xF8' is returned in the receive-queue, but
        //! \details excluding the '0xF8' and 0x00-byte(s) (if any) at the beginning.
        //!
        //! \param portHandle               The port handle
        //! \param pData1                   The buffer with the raw-data
        //! \param dwNumberOfBytesToWrite1  Size of raw-data
        //! \param wTimeout1                Timeout of Ack
        //! \param eAckToExpect1            Ack to expect (0 = don't care, 10 = Ok, 3 = Busy, 7 = Wrong)
        //! \param pData2                   The buffer with the raw-data
        //! \param dwNumberOfBytesToWrite2  Size of raw-data
        //! \param wTimeout2                Timeout of Ack
        //! \param eAckToExpect2            Ack to expect (0 = don't care, 10 = Ok, 3 = Busy, 7 = Wrong)
        //! \param pwStatus                 Current dbus port (or CDC) status, see Appendix B (chapter 1 , If no status is requested 0xffff is returned)
        //! \param pbyErrorAck              Error status returned with Ok, Busy, Wrong or '0xF9'. This parameter is optional! If not required, then set the pointer to 0
        //!
        //! \attention Reason: If the answer data contains the ok-sequence (dbus ok-ack) then it was recognized and returned as such.
        //! \attention This value contains the Ack and not the ErrorAck byte!!!
        //!
        //! \attention Currently only the RS232 mode is supported. The USB mode is reserved for future use.
        //!
        //! \return Error Code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusSendRawCmdDblBuffered(
            uint portHandle, byte[] pData1, uint dwNumberOfBytesToWrite1, ushort wTimeout1,
            byte byAckToExpect1, byte[] pData2, uint dwNumberOfBytesToWrite2, ushort wTimeout2,
            byte byAckToExpect2, ref ushort pwStatus, ref byte pbyErrorAck);

        #endregion

        #region dbusUpdateFirmware

        //!
        //! \brief Starts the firmware and bootloader download process
        //!
        //! \param portHandle The port handle
        //! \param pFwData Binary data array of enter dwNumberOfBytesToFormat pData1 Data Buffer1 (Plainbinary with PD6 header)
        //! \param dwNumberOfBytes Length of binary data array
        //!
        //! \return dbusGetUpdateStatus() returns an error code (DBUS_OK is returned if update start has been ok)
        //!
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusUpdateFirmware(uint portHandle, byte[] pFwData,
            uint dwNumberOfBytes);

        #endregion

        #region dbusGetBoardInfo

        //!
        //! \brief Returns the board info.
        //!
        //! \param portHandle The port handle
        //! \param pBoardInfo Buffer holding the board info after a successful execution
        //!
        //! \return Error Code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        internal static extern DBusResult dbusGetBoardInfo(uint portHandle, ref DBusBoardInfo pBoardInfo);

        #endregion

        #region dbusReadNVMemSlot

        //!
        //! \brief Returns NV-MEM Slot as specified in enumeration UDA_NV_MEM_SLOT
        //!
        //! \param portHandle The port handle
        //! \param wSlotId DBusSlotId according to dbusDrv.h
        //! \param pwData Data of slot in NV-MEM
        //! \param pbIsValid Enable/Disable variable
        //!
        //! \return Error Code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusReadNVMemSlot(uint portHandle, ushort wSlotId, ref ushort pwData,
            ref uint pbIsValid);

        #endregion

        #region dbusWriteNVMemSlot

        //!
        //! \brief Sets NV-Mem Slot as specified in enumeration UDA_NV_MEM_SLOT
        //!
        //! \param portHandle The port handle
        //! \param wSlotId DBusSlotId according to dbusDrv.h
        //! \param wData Data of slot in NV-MEM
        //!
        //! \return Error Code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusWriteNVMemSlot(uint portHandle, ushort wSlotId, ushort wData);

        #endregion

        #region dbusSetAdditionalBackOffTime

        //!
        //! \brief sets the additional back off time.
        //! The additional back off time is added to the regular back off delay.
        //! The back off time is used to calculate the minimum delay between two consecutive TX messages.
        //! The additional back off time is used to add a delay between two ore more boards on the bus.
        //! As a result, the time between answers can be followed.
        //!
        //! Normally, the additional back off time is set to 0 (disable). In that case the regular back off time is used only
        //! To determine the end of a TX message.
        //!
        //!
        //! \param portHandle The port handle
        //! \param wBitTimes Additional back off time in bit-times. 16 bits (UINT16) are used to set the value. (Unit: bit-times = 1 BitTime means 1/2400s (at 2400 baud rate))
        //!
        //! \return Error code (DBUS_OK is returned if operation was successfull)
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusSetAdditionalBackOffTime(uint portHandle, ushort wBitTimes);

        #endregion

        #region dbusSetParityType

        //!
        //! \brief Sets a new parity type.
        //!
        //! If the configured parity type is NoParity (0x00) then a '0'-bit will be added as parity bit. If parity type is OddParity(0x01)
        //! then a bit is added as parity bit so that it will make the count of 0-bits in one byte odd.
        //!
        //! If parity type is EvenParity (0x02) then a '0' bit if added as parity bit if the parity generator detects an uneven number of 1-bits in one byte.
        //!
        //! \param portHandle The port handle
        //! \param eParityType The new parity type
        //!
        //! \return Error code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusSetParityType(uint portHandle, DBusParityType eParityType);

        #endregion

        #region dbusSetBreak

        //!
        //! \brief Adds a break to the data to be transmitted.
        //!
        //! If a blocking call is done (bBlocking = 1) then the command is returning only after
        //! the break has been transmitted completely. In non-blocking call mode (bBlocking = 0)
        //! then the command returns immediately. However, care has to be taken that no further
        //! transmit command will be executed before the break packet has been transmitted or else
        //! the break will be overwritten.
        //!
        //! \param portHandle The port handle
        //! \param wPeriod The length of the break period in micro seconds (microseconds!)
        //! \param bBlocking 0 to issue a non-blocking command, 1 to issue a blocking command
        //!
        //! \attention: If a blocking command is received, the current transmission of data is aborted. The command
        //! \attention: 'dbusSetBreak()' in blocking mode is NOT recommended.
        //!
        //! \return Error code (DBUS_OK is returned if operation was successfull)
        //!
        [
            DllImport(dbusDrvDll)]
        public static extern DBusResult dbusSetBreak(uint portHandle, ushort wPeriod, uint bBlocking);

        #endregion

        //! @}
    }

    #endregion
}
