/*
 * Reads a serial-attached sensor. Init logs in over the port, reads the device state to get a
 * serial number and starts the sensor. It then creates five double signals and registers itself
 * with the signal manager as both a signal source and a trigger source. A background task polls
 * the port every 10 ms, queues the bytes and feeds them through a receive state machine that
 * frames packets starting with 0xAA 0x55 and a length byte. Each packet with ten data bytes
 * becomes five 16-bit readings appended to the signals, after which every subscribed trigger sink
 * is fired. Close stops the polling loop and then closes the port.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using Gallanix.Logging;
using GALLANIX.DalleNix.Model;
using SignalManagement;

namespace GALLANIX.DalleNix.Model
{
    public class BradavelSensor : ISignalSource, ITriggerSource
    {
        private static readonly ILogger Logger = Logger<BradavelSensor>.Create();
        public string Name { get; private set; } = "Bradavel";
        /// <summary>
        /// Every access locks the list itself, since the polling task reads it while callers may
        /// subscribe or unsubscribe.
        /// </summary>
        private readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();

        /// <summary>
        /// The receive state and _expectedLength persist between polls, so a packet split across
        /// several reads resumes where the last poll stopped.
        /// </summary>
        private BradavelReceiveState _receiveState;
        /// <summary>
        /// Bytes still owed after the length byte: the length plus 3, for one id byte and two CRC
        /// bytes.
        /// </summary>
        private int _expectedLength;
        private readonly SerialPort _port;
        /// <summary>
        /// Byte queue shared by PollComPort, ReceiveStateMachine and ProcessPacket, all of which
        /// run on the polling task.
        /// </summary>
        private readonly Queue<byte> _bytes = new Queue<byte>();

        private bool _measurementRunning;
        private ISignal _valueSignal;
        private ISignal _temperatureSignal;
        private ISignal _positionSignal;
        private ISignal _coil1Signal;
        private ISignal _coil2Signal;
        public int SerialNumber { get; set; }

        public string Connection => _port.PortName;

        public BradavelSensor(SerialPort serialPort )
        {
            _port = serialPort;
        }

        /// <summary>
        /// Name is built only after Connect, because Connect sets SerialNumber while reading the
        /// state register. For example, serial 42 gives "BRADAVEL00042".
        /// </summary>
        public void Init()
        {
            // Connect runs before StartMeasurement, so the login and state replies it reads are
            // not taken off the port by the polling task. Its bool result is ignored; if every
            // attempt fails, setup continues with SerialNumber as it was.
            Connect();
            Name = $"BRADAVEL{SerialNumber:00000}";
            // The signals are created once Name is known, so they carry the device name, and only
            // then is the sensor registered.
            _valueSignal = new SignalManagement.Signal<double>(Name, "Raw");
            _temperatureSignal = new SignalManagement.Signal<double>(Name, "Temperatur");
            _positionSignal = new SignalManagement.Signal<double>(Name, "Pos-Mess");
            _coil1Signal = new SignalManagement.Signal<double>(Name, "Coil0");
            _coil2Signal = new SignalManagement.Signal<double>(Name, "Coil1");
            IoC.Get<ISignalManager>().RegisterSignalSource(this);
            IoC.Get<ISignalManager>().RegisterTriggerSource(this);
            StartMeasurement();
        }

        private void StartMeasurement()
        {
            _measurementRunning = true;
            Task.Factory.StartNew(MeasurementTask);
        }

        public void Close()
        {
            _measurementRunning = false;
            // The pause gives the polling loop, which sleeps 10 ms per cycle, time to see the
            // cleared flag before the port is closed under it.
            Thread.Sleep(500);
            _port.Close();
        }


        private void MeasurementTask()
        {
            while (_measurementRunning)
            {
                PollComPort();
                Thread.Sleep(10);
            }
        }

        private void PollComPort()
        {
            if (_port.BytesToRead > 0)
            {
                // Exceptions from reading or framing are caught and discarded below, including the
                // ArgumentOutOfRangeException from the state machine's default case, so the
                // polling loop keeps running.
                try
                {
                    var readBuffer = new byte[_port.BytesToRead];
                    _port.Read(readBuffer, 0, readBuffer.Length);
                    foreach (var b in readBuffer)
                    {
                        _bytes.Enqueue(b);
                    }
                    // Steps run only while more than 20 bytes are queued, and stop early while a
                    // packet body is still incomplete. Example: after length byte 10,
                    // _expectedLength is 13, so stepping pauses in WaitForData until 13 bytes are
                    // queued.
                    while (_bytes.Count > 20 && !(_receiveState == BradavelReceiveState.WaitForData && _bytes.Count < _expectedLength))
                    {
                        ReceiveStateMachine();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private void ReceiveStateMachine()
        {
            // Each call advances at most one step. A mismatched header byte moves to Reset, and
            // Reset clears the whole queue on the next call, dropping everything buffered behind
            // the bad byte.
            switch (_receiveState)
            {
                case BradavelReceiveState.WaitForHeader1:
                    if (_bytes.Count != 0)
                    {
                        if (_bytes.Dequeue() == 0xAA)
                        {
                            _receiveState = BradavelReceiveState.WaitForHeader2;
                        }
                        else
                        {
                            _receiveState = BradavelReceiveState.Reset;
                        }

                    }
                    break;
                case BradavelReceiveState.WaitForHeader2:
                    if (_bytes.Count != 0)
                    {
                        if (_bytes.Dequeue() == 0x55)
                        {
                            _receiveState = BradavelReceiveState.WaitForLength;
                        }
                        else
                        {
                            _receiveState = BradavelReceiveState.Reset;
                        }

                    }
                    break;
                case BradavelReceiveState.WaitForLength:
                    if (_bytes.Count != 0)
                    {
                        var expectedLength = _bytes.Dequeue();
                        // The length byte counts only data bytes; 3 is added for the id byte
                        // before them and the two CRC bytes after them.
                        _expectedLength = expectedLength + 3;
                        _receiveState = BradavelReceiveState.WaitForData;
                    }
                    break;
                case BradavelReceiveState.WaitForData:
                    if (_bytes.Count >= _expectedLength)
                    {
                        ProcessPacket();
                        _receiveState = BradavelReceiveState.WaitForHeader1;
                    }
                    break;
                case BradavelReceiveState.Reset:
                    _bytes.Clear();
                    _receiveState = BradavelReceiveState.WaitForHeader1;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void ProcessPacket()
        {
            // Dequeues exactly _expectedLength bytes: byte 0 is the id, the next length bytes are
            // data, and the last two are the CRC in machine byte order. Example: length 10 gives
            // 13 bytes, with data at 1..10 and CRC at 11..12.
            var data = new List<byte>();
            for (int i = 0; i < _expectedLength; i++)
            {
                data.Add(_bytes.Dequeue());
            }

            var pdu = new Pdu
            {
                Length = (_expectedLength - 3),
                Id = data.First(),
                Data = data.Skip(1).Take(_expectedLength - 3).ToArray(),
                Crc = BitConverter.ToUInt16(data.ToArray(), data.Count() - 2)
            };
            ProcessPdu(pdu);
        }

        private void ProcessPdu(Pdu pdu)
        {
            // Packets with any other data length are dropped without notice. The five Int16 values
            // are read in machine byte order at offsets 0, 2, 4, 6 and 8.
            if (pdu.Data.Length == 10)
            {
                var value = BitConverter.ToInt16(pdu.Data,0);
                var pos = BitConverter.ToInt16(pdu.Data, 2);
                var temp = BitConverter.ToInt16(pdu.Data, 4);
                var coil1 = BitConverter.ToInt16(pdu.Data, 6);
                var coil2 = BitConverter.ToInt16(pdu.Data, 8);

                _valueSignal.AddValue((double)value);
                _temperatureSignal.AddValue((double)temp);
                _positionSignal.AddValue((double)pos);
                _coil1Signal.AddValue((double)coil1);
                _coil2Signal.AddValue((double)coil2);
                ITriggerSink[] sinks;
                // Sinks are copied under the lock and triggered outside it, so a sink that
                // subscribes or unsubscribes during Trigger does not change the list being
                // enumerated.
                lock (_triggerSinks) sinks = _triggerSinks.ToArray();
                foreach( var sink in sinks)
                {
                    sink.Trigger();
                }

            }
        }

        #region ISignalSource implementation
        /// <summary>
        /// Builds a new list on each call; before Init has run, all five entries are null.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            return new List<ISignal>()
            {
                _valueSignal,
                _temperatureSignal,
                _positionSignal,
                _coil1Signal,
                _coil2Signal
            };
        }
        #endregion

        #region ITriggerSource mplementation
        /// <summary>
        /// Both are empty; once a sink has subscribed, it fires on every ten-byte packet regardless
        /// of these calls.
        /// </summary>
        public void StartTrigger()
        {

        }
        public void StopTrigger()
        {

        }

        public void Subscribe(ITriggerSink triggerSink)
        {
            lock (_triggerSinks) _triggerSinks.Add(triggerSink);
        }

        public void Unsubscribe(ITriggerSink triggerSink)
        {
            lock (_triggerSinks) _triggerSinks.Remove(triggerSink);
        }

        /// <summary>
        /// After Init this reads, for example, "BRADAVEL00042:DataReceived".
        /// </summary>
        public string TriggerSourceName => $"{Name}:DataReceived";
        #endregion

        #region Sensor Communication
        /// <summary>
        /// The internal key stays fixed, while Connect replaces the public key with the value
        /// recovered from the first login reply. _pw is encoded with both keys for every login
        /// frame.
        /// </summary>
        private byte publicKey = 0xA5;
        private byte internalKey = 0x5A;
        private byte[] _pw = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Before each login the RTS line is held high for 1 s, then stale input is discarded after
        /// 1.2 s. There are six attempts in total. It returns false only when every reply is shorter than
        /// five bytes.
        /// </summary>
        private bool Connect()
        {                        
            var triesLeft = 5;
            List<byte> message;
            byte[] encodedpw;
            byte[] answer;
            while (true)
            {
                _port.RtsEnable = true;
                Thread.Sleep(1000);
                _port.RtsEnable = false;

                Thread.Sleep(1200);
                _port.DiscardInBuffer();


                // Frame layout: sync bytes 0x55 0xAA, length 8 for the eight encoded password
                // bytes, then id byte 0x0D.
                message = new List<byte>()
                {
                    0x55, 0xAA, 0x08, 0x0D
                };
                encodedpw = EncodeString(_pw, internalKey, publicKey);
                message.AddRange(encodedpw);
                answer = SendMessage(message);

                // answer[4] is read below, so a reply of fewer than five bytes after the echo
                // counts as a failed attempt.
                if (answer.Length < 5)
                {
                    if (triesLeft-- > 0) continue;
                    return false;
                }

                break;
            }

            //handle pubKey adjustment
            //there is a chance that MCU loses the public key we have sent. e.g. what was interpreted as false pw will be sent as public key to mcu.
            //but we can retrieve the correct public key by xoring the pw with answer            
            byte newPublicKey = (byte)(answer[4] ^ internalKey ^ publicKey);
            publicKey = newPublicKey;

            //re-login with pubkey
            message = new List<byte>()
            {
                0x55, 0xAA, 0x08, 0x0D
            };
            // The second login sends the same frame encoded with the recovered key; its reply is
            // not inspected.
            encodedpw = EncodeString(_pw, internalKey, publicKey);
            message.AddRange(encodedpw);
            SendMessage(message);

            //read state register            
            //Bit15-08 (overwrite old data if set to 1):
            //Bit08: software reset to default
            //Bit09: reset error state
            //Bit12: AutoOffset_En
            //Bit13: AutoOffset_Dir
            //Bit14: FW version readout; restore "Offset  by default é after reset")
            //Bit15: Save FW-parameters from SPI-Flash
            message = new List<byte>() { 0x55, 0xAA, 0x04, 0x0B, 0x00, 0x00, 0x00, 0x00 };
            // SendMessage returns the reply with the echoed request, eight bytes plus two CRC
            // bytes, removed.
            var state = SendMessage(new List<byte>(message)); //do not destroy original list use copy instead

            // The empty check and the length check guard the fixed indexes below. A reply that is
            // too short, or whose byte 3 is not 1, leaves SerialNumber unchanged.
            if (state.Length != 0)
            {
                // some sensors expands state message of (LTZ...: State + CW) o the other side (SCDA4PP-...(State + CW):); ) 
                if (state[0] == 0)
                {
                    state = state.Skip(1).ToArray();
                }

                if (state.Length >= 26)
                {
                    if (state[3] == 1) //read state valid answer: 55 AA 1A 0B 01 00 01 04 60 00 E4 06 3A 52 25 00 03 08 00 14 00 03 00 E7 32
                    {
                        // The 20 bytes after the four-byte frame header are passed on, so
                        // stateData index 6 is reply byte 10.
                        var stateData = state.Skip(4).Take(20).ToArray();

                        ProcessState(stateData);
                    }
                }
            }
            Thread.Sleep(300);
            //start sensor
            //tx bytes:  0x55, 0xAA, 0x04, 0x0A, 0x02, 0x00, 0x02, 0x00
            //answer rx: 0x55, 0xAA, 0x04, 0x0A, 0x02, 0x00, 0xF2, 0xD0 
            message = new List<byte> { 0x55, 0xAA, 0x04, 0x0A, 0x02, 0x00, 0x02, 0x00 };
            // The reply to the start command is not checked; Connect reports true once a login
            // reply was long enough.
            SendMessage(message);

            return true;
        }

        

        /// <summary>
        /// Reads stateData bytes 6 and 7 as an unsigned 16-bit number in machine byte order. Its
        /// maximum, 65535, still fits the five-digit format Init uses for Name.
        /// </summary>
        private void ProcessState(byte[] state)
        {
            // SensorId nothing to do now
            SerialNumber = BitConverter.ToUInt16(state, 6);
        }

        /// <summary>
        /// Writes each byte XORed with both keys into a new array and leaves the input untouched.
        /// XOR is its own inverse, so encoding the result again with the same keys restores the
        /// input.
        /// </summary>
        byte[] EncodeString(byte[] pbuf, byte iKey, byte pKey)
        {
            byte[] myPbuf = new byte[pbuf.Length];

            for (byte i = 0; i < pbuf.Length; i++)
            {
                myPbuf[i] = (byte)(pbuf[i] ^ iKey);
                myPbuf[i] = (byte)(myPbuf[i] ^ pKey);
            }
            return myPbuf;
        }

        /// <summary>
        /// Folds one byte into a reflected CRC-16 with polynomial 0xA001, least significant bit
        /// first. In each of eight rounds, crc shifts right and takes 0xA001 when the low bits of
        /// crc and c differ.
        /// </summary>
        static ushort CalcCRC(ushort crc, ushort c)
        {
            for (byte i = 0; i < 8; i++)
            {
                if (((crc ^ c) & 1) != 0)
                    crc = (ushort)((crc >> 1) ^ 0xA001);
                else
                    crc >>= 1;
                c >>= 1;
            }
            return crc;
        }

        /// <summary>
        /// Starts from 0 and folds every byte in order, giving the CRC-16/ARC checksum; empty input
        /// gives 0.
        /// </summary>
        static ushort GetCRC(byte[] data)
        {
            uint i;
            uint crc = 0;
            for (i = 0; i < data.Length; ++i)
                crc = CalcCRC((ushort)crc, data[i]);
            return (ushort)crc;
        }

        byte[] SendMessage(List<byte> message)
        {
            // The CRC covers the whole frame, including the 0x55 0xAA sync bytes, and is appended
            // low byte first to the caller's own list.
            ushort crc = GetCRC(message.ToArray());

            message.Add((byte)(crc & 0xFF)); /* CRC-Lo */
            message.Add((byte)((crc & 0xFF00) >> 8)); /* CRC-Hi */

            StringBuilder sb = new StringBuilder();
            sb.Append(">>\t");
            for (int i = 0; i < message.Count; i++)
                sb.Append(string.Format("{0:X2} ", message[i]));

            Logger.Info(sb.ToString());

            // Each frame is preceded by a 50 ms break and 25 ms of idle line.
            _port.BreakState = true;
            Thread.Sleep(50);
            _port.BreakState = false;
            Thread.Sleep(25);
            _port.Write(message.ToArray(), 0, message.Count);
            // The reply is read once after a fixed 300 ms; bytes arriving later stay in the port
            // buffer.
            Thread.Sleep(300);

            var bytesToRead = _port.BytesToRead;
            var readBuffer = new byte[bytesToRead];
            _port.Read(readBuffer, 0, bytesToRead);
            // A single leading zero byte is dropped before logging and before the echo is removed.
            if (readBuffer.Length > 0 && readBuffer[0] == 0)
            {
                readBuffer = readBuffer.Skip(1).ToArray();
            }

            sb = new StringBuilder();
            sb.Append("<<\t");
            for (int i = 0; i < readBuffer.Length; i++)
                sb.Append(string.Format("{0:X2} ", readBuffer[i]));

            Logger.Info(sb.ToString());

            // The first message.Count bytes, CRC included, are treated as the echoed request and
            // only what follows is returned; a reply no longer than the echo yields an empty
            // array.
            return readBuffer.Skip(message.Count).ToArray();                
        }


        #endregion

    }

    
}
