/*
 * Runs XcpProtocol against XcpSlave through XcpRig. xUnit builds the class once per test, so each
 * test gets a fresh rig, which Dispose tears down. Tests first set the slave's state, then drive
 * the protocol and compare results with the slave's memory, its log of received commands or its
 * callbacks. Slave.Intercept replaces or delays replies to chosen commands.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Gallanix.Framework.Xcp.Common;
using Gallanix.Framework.Xcp.Protocol;
using Xunit;

namespace Tests.Xcp
{
    /// <summary>XcpProtocol over Rs232XTransport against the XcpSlave on a pty.</summary>
    public class XcpProtocolTests : IDisposable
    {
        private readonly XcpRig _rig = new XcpRig();
        private XcpSlave Slave => _rig.Slave;
        private XcpProtocol Xcp => _rig.Xcp;

        public void Dispose() => _rig.Dispose();

        [Fact]
        public void ConnectTakesByteOrderAndSizesFromReplyAndEncodesInIt()
        {
            Slave.BigEndian = true;
            Slave.MaxCto = 16;
            Slave.Write(0x20000010, new byte[] { 1, 2, 3, 4 });

            // Byte order and MaxCto are taken from the slave's connect reply, here big endian and
            // 16.
            Assert.True(Xcp.Connect());
            Assert.Equal(ByteOrder.Big, Xcp.ByteOrder);
            Assert.Equal(16u, Xcp.MaxCto);
            Xcp.SetMta(0x20000010);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, Xcp.Upload(4));
            // Big endian: bytes 1, 2, 3, 4 decode to 0x01020304.
            Assert.Equal(0x01020304u, Xcp.BitConverter.ToUInt32(new byte[] { 1, 2, 3, 4 }, 0));
        }

        [Fact]
        public void SeedAndKeyUnlock()
        {
            Xcp.Connect();
            var seed = Xcp.GetSeed();
            Assert.Equal(Slave.Seed, seed);
            Assert.False(Xcp.SendKey(seed));
            Assert.False(Slave.Unlocked);
            // The slave accepts the bitwise complement of its seed as the key; the seed itself is
            // refused and leaves it locked.
            Assert.True(Xcp.SendKey(~seed));
            Assert.True(Slave.Unlocked);
        }

        [Fact]
        public void DownloadThenUploadReturnsWhatWasWrittenAlsoInBlocksOfMaxCto()
        {
            Xcp.Connect();
            Xcp.SetMta(0x1000);
            Xcp.Download(new byte[] { 9, 8, 7 });
            Xcp.SetMta(0x1000);
            Assert.Equal(new byte[] { 9, 8, 7 }, Xcp.Upload(3));

            var data = Enumerable.Range(1, 20).Select(i => (byte)i).ToArray();
            Xcp.SetMta(0x2000);
            Xcp.DownloadBlock(data);
            // Commands starting 0xF0 carry downloads; after skipping the earlier three-byte one,
            // the 20 bytes are expected in slices of 8, 8 and 4.
            Assert.Equal(new[] { 8, 8, 4 }, Slave.Received.Where(c => c[0] == 0xF0).Skip(1).Select(c => (int)c[1]));
            Xcp.SetMta(0x2000);
            Assert.Equal(data, Xcp.UploadBlock(20));
            // Uploads are two-byte commands starting 0xF5; minus the one for Upload(3), the 20
            // bytes take three.
            Assert.Equal(3, Slave.Received.Count(c => c[0] == 0xF5 && c.Length == 2) - 1);
        }

        [Fact]
        public void BuildChecksumReturnsTheSlavesStm32Crc()
        {
            var data = new byte[] { 0x78, 0x56, 0x34, 0x12, 1, 2, 3, 4 };
            Slave.Write(0xD0, data);
            Xcp.Connect();
            Xcp.SetMta(0xD0);
            // The checksum over 8 bytes from the MTA must equal the STM32 CRC computed here over
            // the same bytes.
            Assert.Equal(new Stm32CrcCalculator().Calculate(data), Xcp.BuildChecksum(8));
        }

        [Fact]
        public void UserCommandReturnsReplyDataAndNullOnErrorReply()
        {
            // Any other sub-command gets an error reply, which UserCommand turns into null.
            Slave.UserCommand = (sub, data) => sub == 0x42 ? Enumerable.Reverse(data).ToArray() : null;
            Xcp.Connect();
            Assert.Equal(new byte[] { 3, 2, 1 }, Xcp.UserCommand(0x42, new byte[] { 1, 2, 3 }));
            Assert.Null(Xcp.UserCommand(0x43, new byte[] { 1 }));
        }

        [Fact]
        public void ProgramWritesPaddedSlicesAtTheMta()
        {
            Xcp.Connect();
            Xcp.SetMta(0x8000);
            Xcp.ProgramStart();
            Xcp.ProgramClear(4);
            Xcp.Program(new List<byte> { 1, 2, 3, 4, 5, 6 });
            Xcp.ProgramReset();
            // Six bytes are programmed at the MTA and the test expects two zero bytes of padding
            // after them.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 0, 0 }, Slave.Read(0x8000, 8));
        }

        [Fact]
        public void DaqListDeliversPacketsToTheHandlerUntilStopped()
        {
            var packets = new BlockingCollection<Tuple<byte, byte, byte[]>>();
            Slave.Write(0x3000, new byte[] { 0x11, 0x22, 0x33, 0x44 });
            Xcp.DaqPacketReceived = (daq, odt, data) => packets.Add(Tuple.Create(daq, odt, data));
            string text = null;
            Xcp.PrintfReceived = s => text = s;
            Xcp.Connect();

            Xcp.SetDaqPointer(1, 0, 0);
            // The entry reads two bytes at 0x3002, so packets carry 0x33 and 0x44.
            Xcp.WriteDaq(0, 2, 0, 0x3002);
            Xcp.SetDaqListMode(DaqListMode.Timestamp, 1, 0xA0, 1, 0);
            Assert.True(Xcp.StartStopSynch(DaqStartStopMode.StartSelected));

            Assert.True(packets.TryTake(out var packet, 3000));
            Assert.Equal(1, packet.Item1);
            Assert.Equal(0, packet.Item2);
            Assert.Equal(new byte[] { 0x33, 0x44 }, packet.Item3);
            // Timestamp mode reaches the slave as mode byte 0x10, together with event channel
            // 0xA0.
            Assert.Equal(0x10, Slave.DaqLists[1].Mode);
            Assert.Equal(0xA0, Slave.DaqLists[1].EventChannel);

            Assert.True(Xcp.StartStopSynch(DaqStartStopMode.StopAll));
            Thread.Sleep(100);
            // Packets sent before the stop took effect are drained before checking that no more
            // arrive.
            while (packets.TryTake(out _)) { }
            Assert.False(packets.TryTake(out _, 200));

            // An unsolicited frame starting 0xFD, 0xFE carries text, which goes to PrintfReceived.
            Slave.Send(new byte[] { 0xFD, 0xFE, (byte)'h', (byte)'i' });
            Assert.True(SpinWait.SpinUntil(() => text == "hi", 3000));
        }

        [Fact]
        public void ErrorReplyAndTimeout()
        {
            Xcp.Connect();
            Slave.Write(0x10, new byte[] { 5, 5 });
            Slave.Intercept = c => c[0] == 0xF5 ? XcpSlave.Error(XcpSlave.ErrAccessLocked) : null;
            Xcp.SetMta(0x10);
            // An error reply to the upload yields zero bytes of the asked length, not an
            // exception.
            Assert.Equal(new byte[2], Xcp.Upload(2));

            // With every reply replaced by an empty one, Connect gets no answer within 200 ms and
            // returns false, or throws ApplicationException once ThrowTimeoutException is set.
            Slave.Intercept = c => new byte[0];
            Xcp.CommandTimeoutInMs = 200;
            Assert.False(Xcp.Connect());
            Xcp.ThrowTimeoutException = true;
            Assert.Throws<ApplicationException>(() => Xcp.Connect());

            Xcp.ThrowTimeoutException = false;
            Slave.Intercept = c => { Thread.Sleep(c[0] == 0xFF ? 400 : 0); return null; }; // the reply comes after the timeout
            Assert.False(Xcp.Connect());
            Thread.Sleep(400);
            Slave.Intercept = null;
            Xcp.SetMta(0x10);
            Assert.Equal(new byte[] { 5, 5 }, Xcp.Upload(2)); // each command waits for its own reply, not the late one
        }

        [Fact]
        public void Stm32CrcOfOneWordIsTheCrcUnitsValue()
        {
            // The bytes are the word 0x12345678 in little-endian order, as the STM32 CRC unit
            // reads a word.
            Assert.Equal(0xDF8A8A2Bu, new Stm32CrcCalculator().Calculate(new byte[] { 0x78, 0x56, 0x34, 0x12 }));
        }
    }
}
