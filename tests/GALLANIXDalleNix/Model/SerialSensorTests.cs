/*
 * Runs three sensors that speak serial protocols of their own, each on the host end of a PtyPair
 * with a peer on the device end. The CorTec test writes text lines and waits for the parsed
 * values. The Bubble test only reads the first 11 bytes the sensor sends once it is constructed.
 * The Bradavel test uses BradavelPeer, a background thread that echoes and answers each command,
 * records the command bytes so the login order can be checked, and starts streaming measurement
 * frames after the start command.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using GALLANIX.DalleNix.Model;
using Tests.Xcp;
using Xunit;
using static Tests.DalleNixModel.SensorRig;

namespace Tests.DalleNixModel
{
    /// <summary>The sensors with serial protocols of their own, against a peer on a pty.</summary>
    [Collection(Tests.Start.SharedStart.Collection)] // they register with the program's signal manager
    public class SerialSensorTests
    {
        [Fact]
        public void CorTecReadsTransmissionLines()
        {
            // Runs before any sensor is made, because the sensors register with the program's
            // signal manager.
            ModelIoC.Ensure();
            using (var pty = new PtyPair())
            using (var peer = new SerialPort(pty.DevicePort, 9600))
            {
                peer.Open();
                var serial = new SerialPort(pty.HostPort, 9600) { NewLine = "\n", ReadTimeout = 1000 };
                serial.Open();
                var sensor = new CorTecSensor(serial);
                sensor.Init();
                sensor.StartMeasurement();
                try
                {
                    // The first line is not in the RF/V form; the asserts show that the sensor
                    // still reads the values from the second line.
                    peer.Write("garbage\r\nRF:1234 V:3300\r\n");
                    var signals = sensor.GetSignals().ToList();
                    // Values arrive through the sensor's own reading, so the test polls for the
                    // voltage; the RF value from the same line is then checked without waiting.
                    Assert.True(WaitFor(signals[1], 3300));
                    Assert.Equal(1234, signals[0].GetValue());
                    // The full name is built from the prefix, the host port's name and the signal
                    // name.
                    Assert.Equal("CorTEC_" + pty.HostPort + ":Transmission", signals[0].FullName);
                }
                finally
                {
                    sensor.StopMeasurement();
                    Thread.Sleep(100);
                    sensor.DeInit();
                }
            }
        }

        [Fact]
        public void BubbleSensorSwitchesOnAutomaticMeasurement()
        {
            ModelIoC.Ensure();
            using (var pty = new PtyPair())
            using (var peer = new SerialPort(pty.DevicePort, 115200))
            {
                peer.Open();
                // Constructing the sensor is enough to make it send its setup frames; the instance
                // is not kept.
                new BubbleSensor(pty.HostPort);
                var frame = new byte[11];
                var read = 0;
                // Collects up to 11 bytes within 3 seconds and reads only what is already waiting,
                // so Read never blocks; if fewer bytes arrive, the rest of the frame stays zero
                // and the asserts fail.
                var until = DateTime.Now.AddSeconds(3);
                while (read < 11 && DateTime.Now < until)
                {
                    if (peer.BytesToRead > 0) read += peer.Read(frame, read, 11 - read);
                    else Thread.Sleep(10);
                }

                // Byte 5 sits between Take(5), which covers bytes 0 to 4, and Skip(6), which
                // covers bytes 6 to 10, so it is not checked.
                Assert.Equal(new byte[] { 0xF1, 0x00, 0x06, 0x32, 0x03 }, frame.Take(5)); // measurement frequency and time first
                Assert.Equal(new byte[] { 0xF1, 0x00, 0x05, 0x25, 0x06 }, frame.Skip(6)); // 0x06: the frame's 6-bit CRC
            }
        }

        /// <summary>
        /// Plays a Bradavel sensor on a single wire: every message the host sends comes back as its
        /// echo, followed by the answer; after the start command it streams measurement frames.
        /// </summary>
        private sealed class BradavelPeer : IDisposable
        {
            private readonly SerialPort _port;
            private readonly Thread _thread;
            private volatile bool _run = true;
            public readonly List<byte> Commands = new List<byte>();

            public BradavelPeer(string portName)
            {
                _port = new SerialPort(portName, 9600);
                _port.Open();
                _thread = new Thread(Loop) { IsBackground = true };
                _thread.Start();
            }

            /// <summary>
            /// Returns once count bytes are read or _run is cleared; after a stop the buffer may be
            /// only partly filled, with zeros after the bytes that were read.
            /// </summary>
            private byte[] Read(int count)
            {
                var buffer = new byte[count];
                var read = 0;
                while (read < count && _run)
                {
                    if (_port.BytesToRead > 0) read += _port.Read(buffer, read, count - read);
                    else Thread.Sleep(2);
                }

                return buffer;
            }

            /// <summary>
            /// While nothing is waiting, it sends one measurement frame about every 20 ms once
            /// streaming has started; otherwise it reads and answers one host message.
            /// </summary>
            private void Loop()
            {
                var streaming = false;
                while (_run)
                {
                    try
                    {
                        if (_port.BytesToRead == 0)
                        {
                            if (streaming)
                            {
                                // Frame: AA 55, length 10, id, 10 data bytes, two CRC bytes (not checked by the host).
                                var frame = new List<byte> { 0xAA, 0x55, 10, 1 };
                                // Five shorts give the ten data bytes, in the machine's byte order
                                // as BitConverter writes them.
                                foreach (short value in new short[] { 512, 40, 23, -7, 9 }) frame.AddRange(BitConverter.GetBytes(value));
                                frame.AddRange(new byte[] { 0, 0 });
                                _port.Write(frame.ToArray(), 0, frame.Count);
                            }

                            Thread.Sleep(20);
                            continue;
                        }

                        var head = Read(3);
                        // Host messages start 55 AA, while the streamed frames start AA 55; any
                        // three bytes that do not match are dropped and reading starts again.
                        if (head[0] != 0x55 || head[1] != 0xAA) continue;
                        // head[2] is the data length, so the rest is the command byte, the data
                        // and two CRC bytes; message[3] is the command the host sent.
                        var message = head.Concat(Read(1 + head[2] + 2)).ToArray();
                        lock (Commands) Commands.Add(message[3]);
                        // 26 bytes in all, which is the 0x1A written as the length byte.
                        var answer = new byte[26];
                        answer[0] = 0x55;
                        answer[1] = 0xAA;
                        answer[2] = 0x1A;
                        if (message[3] == 0x0D) answer[4] = 0x00 ^ 0x5A ^ 0xA5; // the password as encoded with the host's key
                        if (message[3] == 0x0B)
                        {
                            answer[3] = 1;
                            // The host reads this value back as SerialNumber 1764.
                            BitConverter.GetBytes((ushort)1764).CopyTo(answer, 10);
                        }

                        // The echo goes out before the answer, as it would on a single wire;
                        // streaming starts only after the 0x0A answer has been sent.
                        _port.Write(message, 0, message.Length);
                        _port.Write(answer, 0, answer.Length);
                        if (message[3] == 0x0A) streaming = true;
                    }
                    catch (Exception)
                    {
                        // Exceptions, such as those raised while the port closes, are swallowed so
                        // the loop keeps running until _run is cleared.
                        Thread.Sleep(10);
                    }
                }
            }

            public void Dispose()
            {
                // Clearing _run ends both Loop and any pending Read; the thread gets up to one
                // second before the port is closed.
                _run = false;
                _thread.Join(1000);
                _port.Close();
            }
        }

        [Fact]
        public void BradavelLogsInReadsItsSerialAndMeasures()
        {
            ModelIoC.Ensure();
            using (var pty = new PtyPair())
            using (var peer = new BradavelPeer(pty.DevicePort))
            {
                var serial = new SerialPort(pty.HostPort, 9600);
                serial.Open();
                var sensor = new BradavelSensor(serial);
                try
                {
                    sensor.Init();
                    Assert.Equal(1764, sensor.SerialNumber);
                    Assert.Equal("BRADAVEL01764", sensor.Name);
                    // The host sends 0x0D twice, then reads the serial number with 0x0B, then
                    // starts streaming with 0x0A.
                    lock (peer.Commands) Assert.Equal(new byte[] { 0x0D, 0x0D, 0x0B, 0x0A }, peer.Commands);
                    var signals = sensor.GetSignals().ToList(); // raw, temperature, position, coil 0, coil 1
                    // The peer streams 512, 40, 23, -7, 9. Raw takes the first value and coil 1
                    // the last, while temperature takes the third (23) and position the second
                    // (40).
                    Assert.True(WaitFor(signals[4], 9.0)); // coil 1, stored last
                    Assert.Equal(512.0, signals[0].GetValue());
                    Assert.Equal(23.0, signals[1].GetValue());
                    Assert.Equal(40.0, signals[2].GetValue());
                    Assert.Equal("BRADAVEL01764:Raw", signals[0].FullName); // named as the sensor, not "Bradavel"
                }
                finally
                {
                    sensor.Close();
                }
            }
        }
    }
}
