using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using PacketDotNet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PacketReplayApp.Tests
{
    /// <summary>Builds loopback-only frames and classic pcap files for the tests.</summary>
    internal static class Pcap
    {
        /// <summary>
        /// Frame timestamps start here; Stamp must use the same base.
        /// </summary>
        public const long BaseSeconds = 1700000000;

        public static byte[] Udp(int srcPort, int dstPort, byte[] payload) =>
            Ip(new UdpPacket((ushort)srcPort, (ushort)dstPort) { PayloadData = payload });

        public static byte[] Tcp(int srcPort, int dstPort) =>
            Ip(new TcpPacket((ushort)srcPort, (ushort)dstPort) { Synchronize = true, PayloadData = new byte[4] });

        /// <summary>An Ethernet frame of a local experimental type, with no IP layer.</summary>
        public static byte[] NonIp() =>
            new EthernetPacket(PhysicalAddress.Parse("000000000001"), PhysicalAddress.Parse("000000000002"), (EthernetType)0x88B5)
            { PayloadData = new byte[] { 1, 2, 3, 4, 5, 6 } }.Bytes;

        public static byte[] Ip(Packet transport)
        {
            var ip = new IPv4Packet(IPAddress.Loopback, IPAddress.Loopback) { PayloadPacket = transport };
            var eth = new EthernetPacket(PhysicalAddress.Parse("000000000000"), PhysicalAddress.Parse("000000000000"), EthernetType.IPv4) { PayloadPacket = ip };
            // Lengths are filled in before the checksums that cover them are computed.
            ip.UpdateCalculatedValues();
            ip.UpdateIPChecksum();
            (transport as UdpPacket)?.UpdateUdpChecksum();
            (transport as TcpPacket)?.UpdateTcpChecksum();
            return eth.Bytes;
        }

        /// <summary>Frame i is stamped BaseSeconds + i * gapMs; with nano the fraction is in nanoseconds.</summary>
        public static string Write(IList<byte[]> frames, bool bigEndian = false, bool nano = false, int gapMs = 10, int cutLast = 0)
        {
            var ms = new MemoryStream();
            void Put(long v, int size)
            {
                byte[] b = BitConverter.GetBytes((uint)v);
                // Reverses only the low size bytes, which assumes a little-endian host.
                if (bigEndian) Array.Reverse(b, 0, size);
                ms.Write(b, 0, size);
            }
            // Header: magic, version 2.4, zone 0, sigfigs 0, snaplen 65535, link type 1
            // (Ethernet).
            Put(nano ? 0xA1B23C4D : 0xA1B2C3D4, 4); Put(2, 2); Put(4, 2); Put(0, 4); Put(0, 4); Put(65535, 4); Put(1, 4);
            for (int i = 0; i < frames.Count; i++)
            {
                // Example: i = 150, gapMs 10 gives at = 1500, so +1 s and a fraction of 500000 µs
                // or 500000000 ns.
                long at = (long)i * gapMs;
                Put(BaseSeconds + at / 1000, 4);
                Put(nano ? at % 1000 * 1000000 : at % 1000 * 1000, 4);
                Put(frames[i].Length, 4); Put(frames[i].Length, 4);
                ms.Write(frames[i], 0, frames[i].Length);
            }
            // cutLast drops trailing bytes to leave a truncated final record.
            ms.SetLength(ms.Length - cutLast);
            string path = Path.Combine(Path.GetTempPath(), $"pra-test-{Guid.NewGuid():N}.pcap");
            File.WriteAllBytes(path, ms.ToArray());
            return path;
        }

        /// <summary>
        /// Converts to local time as PcapReader does, so stamps compare equal.
        /// </summary>
        public static DateTime Stamp(int i, int gapMs = 10) =>
            new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(BaseSeconds).AddMilliseconds((long)i * gapMs).ToLocalTime();
    }

    internal static class Ui
    {
        /// <summary>Runs a UI test body on its own STA thread and rethrows what it threw.</summary>
        public static void Run(Action body)
        {
            Exception error = null;
            // The exception is caught here because an unhandled one would end the test process
            // instead of failing the test.
            var t = new Thread(() => { try { body(); } catch (Exception ex) { error = ex; } });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            // Rethrows with the original stack trace.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Pumps messages until the condition holds, failing after the time-out.</summary>
        public static void WaitFor(Func<bool> condition, string what, int timeoutMs = 15000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("timed out waiting for " + what);
                // Lets the form's timers and events run while the test waits.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }

    /// <summary>Sets the Npcap service key for a test and puts the machine's own state back on Dispose.</summary>
    internal sealed class NpcapKey : IDisposable
    {
        public const string Path = @"SYSTEM\CurrentControlSet\Services\npcap";
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the state before Set.
        /// </summary>
        private readonly bool before = Exists;

        public NpcapKey(bool present) { Set(present); }

        public static bool Exists
        {
            get { using (var k = Registry.LocalMachine.OpenSubKey(Path)) return k != null; }
        }

        private static void Set(bool present)
        {
            // Writing under HKLM needs administrator rights.
            if (present) Registry.LocalMachine.CreateSubKey(Path).Dispose();
            else Registry.LocalMachine.DeleteSubKeyTree(Path, false);
        }

        public void Dispose() { Set(before); }
    }
}
