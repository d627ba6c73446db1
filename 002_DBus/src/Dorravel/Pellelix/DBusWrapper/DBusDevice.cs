using Gallanix.Logging;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Dorravel.Pellelix.DBusWrapper
{
    /// <summary>
    /// Managed DBus port handler.
    /// </summary>
    public partial class DBusDevice : IDBusDevice, IDisposable
    {
        private static ILogger Logger = Logger<DBusDevice>.Create();

        private bool activateCallbacks;
        private uint sendRetry;
        private DBusPort portInfo;
        private uint sourceCommPartner;

        /// <summary>
        /// Static list shared by every instance in the process. Only slots 0 to lockedPortsCount -
        /// 1 are meaningful.
        /// </summary>
        private static DBusPort[] lockedPorts = new DBusPort[32];
        private static int lockedPortsCount = 0;

        private DBusCallback sendCall;
        private DBusCallback receiveCall;
        private bool firstTSCall = true;
        private DateTime startTime;
        private uint countOverflows;
        private uint lastTimeStamp;
        private DateTime lastTime;
        private Thread sendThread;
        private Thread receiveThread;
        private EventWaitHandle sendWaitHandle;
        private EventWaitHandle receiveWaitHandle;
        private Queue<DBusFrame> sendQueue;
        private Queue<DBusFrame> receiveQueue;

        protected bool isDisposed;
        protected uint portHandle;

        /// <summary>
        /// Creates a new instance of <see cref="DBusDevice"/>.
        /// </summary>
        /// <param name="activateCallbacks">Flag to decide if callback is to be used.</param>
        /// <param name="portId">Id of the DBus port to use.</param>
        /// <param name="flags">Flags</param>
        /// <param name="sourceCommPartner">The destination address for the receive filter.
        /// Use <c>0x100</c> for observer mode.</param>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        /// <exception cref="DBusException"></exception>
        /// <exception cref="ApiDBusException"></exception>
        /// <exception cref="HardwareDBusException"></exception>
        public DBusDevice(bool activateCallbacks, DBusPortId portId, DBusPortFlags flags, uint sourceCommPartner)
        {
            portHandle = 0;
            // The getter reports this value until SendRetry is set, because it is stored without a
            // driver call.
            sendRetry = 10;
            this.activateCallbacks = activateCallbacks;
            this.sourceCommPartner = sourceCommPartner;

            // The delegates are kept in fields so the garbage collector cannot collect them while
            // the native driver still holds them for callbacks.
            sendCall = new DBusCallback(onSendCallback);
            receiveCall = new DBusCallback(onReceiveCallback);

            open(portId, sourceCommPartner, flags);
        }

        /// <summary>
        /// Creates a new instance of <see cref="DBusDevice"/>.
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        /// <exception cref="DBusException"></exception>
        /// <exception cref="ApiDBusException"></exception>
        /// <exception cref="HardwareDBusException"></exception>
        /// <param name="portId">Id of the DBus port to use.</param>
        /// <param name="flags">Flags</param>
        /// <param name="activateCallbacks">Flag to decide if callback is to be used.</param>
        public DBusDevice(bool activateCallbacks, DBusPortId portId, DBusPortFlags flags)
            : this(activateCallbacks, portId, flags, 0x100)
        { }

        /// <summary>
        /// Open the DBus port.
        /// </summary>
        /// <param name="portId">Id of the DBus port to use.</param>
        /// <param name="portCommPartner">The destination address for the receive filter.
        /// Use <c>0x100</c> for observer mode.</param>
        /// <param name="flags">Flags</param>
        private void open(DBusPortId portId, uint portCommPartner, DBusPortFlags flags)
        {
            // check if port is available
            bool found = false;
            // There is no break, so the last unlocked entry with this PortId is the one kept.
            foreach (DBusPort port in AvailablePorts)
            {
                if (port.PortId == portId && !port.Locked)
                {
                    found = true;
                    this.portInfo = port;
                }
            }
            if (!found)
                throw new ArgumentException("The specified port is not available or locked.", "portId");

            // 0x100 selects observer mode; any other address must be 0..15.
            if (portCommPartner != 0x100 && portCommPartner > 0xF)
                throw new ArgumentOutOfRangeException("portCommPartner", "Adress has to be in the range from 0..15.");

            // Bit 0x100 is masked off before the range test. For example, 0x103 passes as 3, but
            // 0x111 fails as 0x11; 0 always fails.
            if (portId == 0 || ((uint)portId & ~0x100u) > 0x10)
                throw new ArgumentOutOfRangeException("portId", "portId contains an invalid value.");

            checkResult(DBusDrv.dbusOpenPort(portId, portCommPartner, flags, ref portHandle));

            // Callbacks can only be registered once dbusOpenPort has filled portHandle, and only
            // after the queues they fill exist.
            if (activateCallbacks)
            {
                startCallbackThreads();
                checkResult(DBusDrv.dbusSetCallback(portHandle, sendCall, receiveCall, 0));
            }

            // Replaces the entry with a copy marked locked; this copy is what goes into the shared
            // list.
            this.portInfo = new DBusPort(portInfo.Name, true, portInfo.PortId);
            // This runs only after every driver call above succeeded, so a failed open leaves no
            // lock entry.
            addLockedPort();
        }

        /// <summary>
        /// Destructor that calls internal <see cref="Dispose(bool)"/> method.
        /// </summary>
        ~DBusDevice()
        {
            Dispose(false);
        }

        /// <summary>
        /// Closes this port. Call <see cref="Dispose"/> instead.
        /// </summary>
        public void Close()
        {
            Dispose(true);
        }

        /// <summary>
        /// Release the current instance of <c>Device</c>.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Internal method to dispose all resources that are allocated in the current instance of <c>Device</c>.
        /// </summary>
        /// <param name="disposing">Specifies if method is called explicitly (<c>true</c>) or from destructor (<c>false</c>).</param>
        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed)
                return;

            // The flag is set before any cleanup runs, so an exception below still makes later
            // Dispose calls no-ops.
            isDisposed = true;
            if (disposing)
            {
                closePort();
                terminateThreads();

                GC.SuppressFinalize(this);
            }
            else
            {
                // On the finalizer thread an escaping exception would end the process, so every
                // error is swallowed here.
                try { 
                    closePort(); 
                } catch { }

                try { 
                    terminateThreads(); 
                } catch { }
            }

            // Clearing the events drops references to subscribers.
            FrameReceived = null;
            FrameSend = null;
        }

        /// <summary>
        /// Close the port.
        /// </summary>
        private void closePort()
        {
            // The callbacks are detached before the port is closed, so the driver stops calling
            // into this instance.
            if (activateCallbacks) // deactivate callbacks
                DBusDrv.dbusSetCallback(portHandle, null, null, 0);

            DBusResult result = DBusDrv.dbusClosePort(portHandle);

            // The lock entry is released before the result is checked, so the port becomes
            // available again even when closing reports an error.
            removeLockedPort();

            checkResult(result);
        }

        /// <summary>
        /// Aborts all callback threads.
        /// </summary>
        private void terminateThreads()
        {
            if (activateCallbacks)
            {
                sendWaitHandle.Reset();
                // Abort raises ThreadAbortException inside the worker, and the worker's catch ends
                // its loop.
                sendThread.Abort();

                receiveWaitHandle.Reset();
                receiveThread.Abort();
            }
        }

        /// <summary>
        /// Event occures when a frame was sent successfully.
        /// </summary>
        public event EventHandler<DBusFrameEventArgs> FrameSend;

        /// <summary>
        /// Called when a new frame was sent by this port.
        /// </summary>
        /// <param name="frame">Frame that was sent.</param>
        protected virtual void onFrameSend(DBusFrame frame)
        {
            EventHandler<DBusFrameEventArgs> temp = this.FrameSend; // prevents disposable exception

            // The local copy cannot turn null between this test and the call, even if Dispose
            // clears the event on another thread.
            if (temp != null)
                temp(this, new DBusFrameEventArgs(frame));
        }

        /// <summary>
        /// Event occures when a frame was received.
        /// </summary>
        public event EventHandler<DBusFrameEventArgs> FrameReceived;

        /// <summary>
        /// Called when a new frame was received by this port.
        /// </summary>
        /// <param name="frame">Frame that was received.</param>
        protected virtual void onFrameReceived(DBusFrame frame)
        {
            EventHandler<DBusFrameEventArgs> temp = this.FrameReceived; // prevents disposable exception

            // This uses the same local-copy rule as onFrameSend.
            if (temp != null)
                temp(this, new DBusFrameEventArgs(frame));
        }

        /// <summary>
        /// Sends a frame from the port to the target.
        /// </summary>
        /// <exception cref="ArgumentException"/>
        /// <exception cref="ApiDBusException"/>
        /// <exception cref="HardwareDBusException"/>
        /// <exception cref="DBusException"/>
        /// <param name="targetAddress">The target address.</param>
        /// <param name="messageData">The message data.</param>
        public void SendFrame(uint targetAddress, byte[] messageData)
        {
            if (isDisposed)
                Logger.Error("D-Bus port already closed.");

            if (messageData.Rank != 1)
                Logger.Error("Only one-dimensional arrays are supported.");
                
            checkResult(DBusDrv.dbusSendFrame(portHandle, targetAddress, messageData, (uint)messageData.Length));
        }

        /// <summary>
        /// Gets a frame from buffer if a frame is available.
        /// <remarks>Don't use this method if callbacks are implemented.</remarks>
        /// </summary>
        /// <exception cref="ArgumentException"/>
        /// <exception cref="ApiDBusException"/>
        /// <exception cref="HardwareDBusException"/>
        /// <exception cref="DBusException"/>
        /// <param name="frame">Frame received from buffer if av.</param>
        /// <returns><c>true</c> if a frame is available in buffer; otherwise, <c>false</c>.</returns>
        public bool GetFrame(out DBusFrame frame)
        {
            if (isDisposed)
                Logger.Error("D-Bus port already closed.");

            if (activateCallbacks)
                Logger.Error("Method call not allowed, because callbacks are defined. Use the events to get a frame.");

            DBusFrameInfo info = new DBusFrameInfo()
            {
                frameInfoSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(DBusFrameInfo))
            };

            DBusResult result = DBusDrv.dbusGetFrameInfo(portHandle, ref info);
            // An empty buffer is the normal case, not an error: it returns false with a default
            // frame instead of throwing.
            if (result == DBusResult.NoFrameAvailable)
            {
                frame = new DBusFrame();
                return false;
            }
                
            checkResult(result);

            byte[] data = getFrameData(info);

            // Both times stay at default DateTime because no timestamps are read here.
            frame = new DBusFrame((uint)info.flags, info.targetAddress, info.ackCommPartner, info.checksum, info.ackType, new DateTime(), new DateTime(), data);

            return true;
        }

        /// <summary>
        /// Abort a sending process.
        /// </summary>
        public void AbortTransmission()
        {
            if (isDisposed)
                throw new ObjectDisposedException("DBusDevice", "D-Bus port already closed.");

            checkResult(DBusDrv.dbusAbortTransmission(portHandle));
        }

        /// <summary>
        /// Gets the port state.
        /// </summary>
        /// <exception cref="ObjectDisposedException"/>
        /// <exception cref="ArgumentException"/>
        /// <exception cref="ApiDBusException"/>
        /// <exception cref="HardwareDBusException"/>
        /// <exception cref="DBusException"/>
        public DBusPortState PortState
        {
            get
            {
                if (isDisposed)
                    throw new ObjectDisposedException("DBusDevice", "D-Bus port already closed.");

                DBusPortState state = DBusPortState.Invalid;

                checkResult(DBusDrv.dbusGetPortState(portHandle, ref state));

                return state;
            }
        }

        /// <summary>
        /// Sets the send retry feature of a port.
        /// </summary>
        /// <exception cref="ObjectDisposedException"/>
        /// <exception cref="ArgumentException"/>
        /// <exception cref="ApiDBusException"/>
        /// <exception cref="HardwareDBusException"/>
        /// <exception cref="DBusException"/>
        public uint SendRetry
        {
            get
            {
                if (isDisposed)
                    throw new ObjectDisposedException("DBusDevice", "D-Bus port already closed.");

                return sendRetry;
            }
            set
            {
                if (isDisposed)
                    throw new ObjectDisposedException("DBusDevice", "D-Bus port already closed.");

                checkResult(DBusDrv.dbusSetSendRetry(portHandle, value));
                // The field changes only after the driver accepts the value, so a failed set keeps
                // the old value.
                sendRetry = value;
            }
        }

        /// <summary>
        /// Gets the system port handle.
        /// </summary>
        public uint SystemPortHandle
        {
            get
            {
                if (isDisposed)
                    throw new ObjectDisposedException("DBusDevice", "D-Bus port already closed.");

                uint systemPortHandle = 0;
                checkResult(DBusDrv.dbusGetPortHandle(portHandle, ref systemPortHandle));

                return systemPortHandle;
            }
        }

        /// <summary>
        /// Gets the port information of this port.
        /// </summary>
        public DBusPort PortInformation
        {
            get
            {
                if (isDisposed)
                    throw new ObjectDisposedException("DBusDevice", "D-Bus port already closed.");

                return this.portInfo;
            }
        }

        /// <summary>
        /// Gets the source communication partner of this port.
        /// </summary>
        public uint SourceCommPartner
        {
            get
            {
                if (isDisposed)
                    throw new ObjectDisposedException("DBusDevice", "D-Bus port already closed.");

                return this.sourceCommPartner;
            }
        }

        /// <summary>
        /// Gets if the port is configured as observing port.
        /// </summary>
        public bool ObserverMode
        {
            get
            {
                if (isDisposed)
                    throw new ObjectDisposedException("DBusDevice", "D-Bus port already closed.");

                // 0x100 is the address the three-argument constructor passes.
                return sourceCommPartner == 0x100;
            }
        }

        /// <summary>
        /// Creates a <see cref="string"/> with port information.
        /// </summary>
        /// <returns>A <see cref="string"/> that represents the current instance of <see cref="DBusDevice"/>.</returns>
        public override string ToString()
        {
            return "DBusDevice. " + portInfo.ToString();
        }


        /// <summary>
        /// Gets the current compiled API version number.
        /// </summary>
        public static uint ApiVersion
        {
            get
            {
                uint version = 0;

                checkResult(DBusDrv.dbusGetApiVersion(ref version));

                return version;
            }
        }

        /// <summary>
        /// Gets the current compiled Driver version number.
        /// </summary>
        public static Version DriverVersion
        {
            get
            {
                uint major = 0;
                uint minor = 0;
                uint build = 0;

                checkResult(DBusDrv.dbusGetVersion(ref major, ref minor, ref build));

                return new Version((int)major, (int)minor, (int)build);
            }
        }

        /// <summary>
        /// Send callback handler.
        /// </summary>
        /// <param name="portHandle">Handle of the port instance.</param>
        /// <param name="bufferEntry">Pointer to a PortBufferEntry which contains the frame.</param>
        /// <param name="userData">User data (not used here).</param>
        private void onSendCallback(uint portHandle, ref DBusBufferEntry bufferEntry, uint userData)
        {
            // Calls for any other handle are ignored.
            if (this.portHandle != portHandle)
                return;

            DBusFrameInfo info = bufferEntry.info;
           
            // Send notifications carry an empty data array.
            DBusFrame frame = new DBusFrame((uint)info.flags, info.targetAddress, info.ackCommPartner, info.checksum, info.ackType, getTimeStamp(bufferEntry.timestampFrame), getTimeStamp(bufferEntry.timestampACK), new byte[0]);

            // This runs on the driver's thread. The worker thread raises the event, so subscribers
            // never run on the driver's thread.
            lock (sendQueue)
            {
                sendQueue.Enqueue(frame);
                sendWaitHandle.Set();
            }
        }

        /// <summary>
        /// Receive callback handler.
        /// </summary>
        /// <param name="portHandle">Handle of the port instance.</param>
        /// <param name="bufferEntry">Pointer to a PortBufferEntry which contains the frame.</param>
        /// <param name="userData">User data (not used here).</param>
        private void onReceiveCallback(uint portHandle, ref DBusBufferEntry bufferEntry, uint userData)
        {
            if (this.portHandle != portHandle)
                return;

            DBusFrameInfo info = bufferEntry.info;
            // The payload is read during the callback, before the frame is queued.
            byte[] data = getFrameData(info);

            DBusFrame frame = new DBusFrame((uint)info.flags, info.targetAddress, info.ackCommPartner, info.checksum, info.ackType, getTimeStamp(bufferEntry.timestampFrame), getTimeStamp(bufferEntry.timestampACK), data);

            lock (receiveQueue)
            {
                receiveQueue.Enqueue(frame);
                receiveWaitHandle.Set();
            }
        }

        /// <summary>
        /// Gets the frame data of the frame assigend to specified <see cref="DBusFrameInfo"/>.
        /// </summary>
        /// <exception cref="ArgumentException"/>
        /// <exception cref="ApiDBusException"/>
        /// <exception cref="HardwareDBusException"/>
        /// <exception cref="DBusException"/>
        /// <param name="frameInfo"><see cref="DBusFrameInfo"/> that describes the frame.</param>
        /// <returns>The <see cref="Byte"/> data of the specified frame.</returns>
        private byte[] getFrameData(DBusFrameInfo frameInfo)
        {
            // get message data
            uint realMessageSize = 0;
            // The buffer has exactly messageSize bytes, so zero gives an empty array.
            byte[] data = new byte[frameInfo.messageSize];
            checkResult(DBusDrv.dbusGetFrameData(portHandle, data, frameInfo.messageSize, ref realMessageSize));

            return data;
        }

        /// <summary>
        /// Starts the callback send and receive worker threads for handling callbacks.
        /// </summary>
        private void startCallbackThreads()
        {
            // ManualReset keeps the handle signalled until the worker resets it.
            sendWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            receiveWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            sendQueue = new Queue<DBusFrame>();
            receiveQueue = new Queue<DBusFrame>();

            sendThread = new Thread(workerSendMethod);
            receiveThread = new Thread(workerReceiveMethod);

            // Background threads do not keep the process alive.
            sendThread.IsBackground = true;
            sendThread.Name = "DBus-2 " + portInfo.PortId + " - Send Callback";

            receiveThread.IsBackground = true;
            receiveThread.Name = "DBus-2 " + portInfo.PortId + " - Receive Callback";

            sendThread.Start();
            receiveThread.Start();
        }

        /// <summary>
        /// Method for the send worker thread to handle callbacks.
        /// </summary>
        private void workerSendMethod()
        {
            // Abort or Interrupt from outside ends this loop through the catches below. The
            // runtime re-raises ThreadAbortException at the end of its catch, which only finishes
            // the thread.
            try
            {
                while (true)
                {
                    bool empty;
                    DBusFrame frame = default(DBusFrame);
                    lock (sendQueue)
                    {
                        empty = sendQueue.Count == 0;
                        if (empty)
                            sendWaitHandle.Reset();
                        else
                            frame = sendQueue.Dequeue();
                    }

                    if (empty)
                    {
                        sendWaitHandle.WaitOne();
                        // The queue is checked again after every wake-up.
                        continue;
                    }

                    onFrameSend(frame);
                }
            }
            catch (ThreadAbortException)
            { }
            catch (ThreadInterruptedException)
            { }
        }

        /// <summary>
        /// Method for the receive worker thread to handle callbacks.
        /// </summary>
        private void workerReceiveMethod()
        {
            // This ends the same way as workerSendMethod.
            try
            {
                while (true)
                {
                    bool empty;
                    DBusFrame frame = default(DBusFrame);
                    lock (receiveQueue)
                    {
                        empty = receiveQueue.Count == 0;
                        if (empty)
                            receiveWaitHandle.Reset();
                        else
                            frame = receiveQueue.Dequeue();
                    }

                    if (empty)
                    {
                        receiveWaitHandle.WaitOne();
                        continue;
                    }

                    onFrameReceived(frame);
                }
            }
            catch (ThreadAbortException)
            { }
            catch (ThreadInterruptedException)
            { }
        }

        /// <summary>
        /// Gets a <see cref="DateTime"/> from specified microsecond counter that is connected to the HP DBus Driver.
        /// </summary>
        /// <param name="timeStamp"><see cref="uint"/> specified the microsecond counter from HP DBus Driver.</param>
        /// <returns>A time specified by <see cref="DateTime"/> from the microsecond counter that is connected to HP DBus Driver.</returns>
        private DateTime getTimeStamp(uint timeStamp)
        {
            // The driver counter counts microseconds in 32 bits, so it wraps every 2^32 µs, about
            // 71.6 minutes. Wall-clock time elapsed between calls is used to count wraps the
            // counter itself cannot show.
            DateTime now = DateTime.Now;
            if (firstTSCall)
            {
                // on first call store offset to be set to 0
                startTime = now.AddTicks(-timeStamp * 10);
                
                firstTSCall = false;
            }
            else
            {
                // lastTime is the wall-clock time of the previous call.
                TimeSpan diff = now - lastTime;

                // +Overflow until timeStamp/DBusDrv.DBUS_TIME_RESOLUTION is equal to rest = diff.Ticks/10/0x100000000
                countOverflows += (uint)(diff.Ticks / 10 / 0x100000000);

                if (timeStamp < lastTimeStamp)  // if prev. TimeStamp greater than the current one
                    countOverflows++;

                // This is the elapsed time left over after whole wrap periods, compared with the
                // counter delta below. For example, 80 minutes is 4,800,000,000 µs, which is one
                // wrap with rest 505,032,704.
                uint rest = (uint)(diff.Ticks / 10 % 0x100000000);
                // Unsigned subtraction gives the delta modulo 2^32, which stays correct across a
                // single wrap.
                uint timeStampDiff = timeStamp - lastTimeStamp;

                // With rest above three quarters of a period, rest & 0x3FFFFFFF equals rest -
                // 0xC0000000. A counter delta below that adds one wrap.
                if (rest > 0xC0000000 && timeStampDiff < (rest & 0x3FFFFFFF))
                    countOverflows++;
                // With rest below a quarter period, rest | 0x40000000 equals rest + 0x40000000. A
                // counter delta above that takes one counted wrap back.
                if (rest < 0x40000000 && timeStampDiff > (rest | 0x40000000))
                    countOverflows--;
            }

            lastTimeStamp = timeStamp;
            lastTime = now;

            // A uint times a long gives a long. The result is startTime plus (wraps × 2^32 +
            // timeStamp) microseconds, converted to ticks.
            return startTime.AddTicks((countOverflows * 0x100000000 + timeStamp) * 10);
        }

        /// <summary>
        /// Method for result handling for the functions in the underlying DBus library.
        /// </summary>
        /// <exception cref="ArgumentException"/>
        /// <exception cref="ApiDBusException"/>
        /// <exception cref="HardwareDBusException"/>
        /// <exception cref="DBusException"/>
        /// <param name="result">The result the to check.</param>
        protected static void checkResult(DBusResult result)
        {
            // Zero means success.
            if (result == 0)
                return;

            int errorCode = (int)result;

            // check well-known type
            if(result == DBusResult.InvalidArgument)
            {
                Logger.Debug("An argument is invalid.");
                throw new ArgumentException("An argument is invalid.");
            }


            // check general type
            if (errorCode > 0x1000 && errorCode < 0x2000)
            {
                Logger.Debug("Result of method call is invalid: " + result.ToString());
                throw new ApiDBusException("Result of method call is invalid: " + result.ToString());
            }

            if (errorCode >= 0x2000)
            {
                Logger.Debug("Result of method call is invalid: " + result.ToString());
                throw new HardwareDBusException("Result of method call is invalid: " + result.ToString());
            }                

            // This is reached by nonzero codes up to 0x1000 and by negative codes.
            Logger.Debug("Result of method call is invalid: " + result.ToString());
            throw new DBusException("Result of method call is invalid: " + result.ToString());
        }

        /// <summary>
        /// Adds a port to shared port list that describes the ports that are locked by other <see cref="DBusDevice"/> instances.
        /// </summary>
        private void addLockedPort()
        {
            // This appends at lockedPortsCount.
            lockedPorts[lockedPortsCount++] = portInfo;
        }

        /// <summary>
        /// Removes a port from shared port list that describes the ports that are locked by other <see cref="DBusDevice"/> instances.
        /// </summary>
        private void removeLockedPort()
        {
            // Entries are matched by PortId, and only the first match is removed.
            int index = -1;
            for (int i = 0; i < lockedPortsCount; i++)
            {
                if (lockedPorts[i].PortId == portInfo.PortId)
                {
                    index = i;
                    break;
                }
            }

            // If the port is not in the list, nothing changes.
            if (index < 0)
                return;

            lockedPortsCount--;

            // Later entries shift down one slot to keep the list contiguous. For example, [A,B,C]
            // with B removed becomes [A,C] and the count goes to 2; slot 2 still holds C but lies
            // past the count.
            for (int i = index; i < lockedPortsCount; i++)
            {
                lockedPorts[i] = lockedPorts[i + 1];
            }
        }
    }
}
