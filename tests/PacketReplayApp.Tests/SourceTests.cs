/*
 * Tests reading classic pcap files and turning frames into rows. The sources index a file in the
 * background and report IsGrowing while that runs, so each test waits with WaitIndexed before
 * reading Count and GetRow. Other tests cover PcapReader on its own, PacketParser's fallbacks and
 * FilterHistoryManager's history lists. Each file test writes a temp capture with Pcap.Write and
 * deletes it at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PacketDotNet;
using Xunit;

namespace PacketReplayApp.Tests
{
    public class SourceTests
    {
        /// <summary>Frame i: UDP for i % 3 == 0, TCP for 1, a non-IP frame for 2; ports carry i.</summary>
        private static List<byte[]> Mixed(int n) =>
            Enumerable.Range(0, n).Select(i =>
                i % 3 == 0 ? Pcap.Udp(10000 + i % 50000, 20000, Encoding.ASCII.GetBytes("p" + i)) :
                i % 3 == 1 ? Pcap.Tcp(30000, 10000 + i % 50000) : Pcap.NonIp()).ToList();

        private static void WaitIndexed(IPacketSource src)
        {
            // Polls at most 1000 times, 10 ms apart, which is about ten seconds, and then requires
            // that indexing has finished.
            for (int i = 0; i < 1000 && src.IsGrowing; i++) Thread.Sleep(10);
            Assert.False(src.IsGrowing);
        }

        [Fact]
        public void OpeningACaptureGivesEveryRowAlsoPastLaterCheckpoints()
        {
            var frames = Mixed(20000);
            string path = Pcap.Write(frames);
            using (var src = new StreamingPacketSource(path))
            {
                WaitIndexed(src);
                Assert.Equal(20000, src.Count);

                PacketInfo udp = src.GetRow(16389);   // record 16389 lies past checkpoint 2 (16384)
                // Row numbers are one-based, so index 16389 gives Number 16390.
                Assert.Equal(16390, udp.Number);
                Assert.Equal("127.0.0.1", udp.SourceIP);
                Assert.Equal("127.0.0.1", udp.DestinationIP);
                // 16389 % 3 is 0, so this frame is UDP with source port 10000 + 16389 = 26389.
                Assert.Equal(10000 + 16389, udp.SourcePort);
                Assert.Equal(20000, udp.DestinationPort);
                Assert.Equal("Udp", udp.Protocol);
                Assert.Equal(frames[16389].Length, udp.Length);
                Assert.StartsWith($"UDP {10000 + 16389} → 20000 | ", udp.Info);
                Assert.Equal(Pcap.Stamp(16389), udp.Timestamp);

                PacketInfo tcp = src.GetRow(1);
                Assert.Equal(2, tcp.Number);
                Assert.Equal("Tcp", tcp.Protocol);
                Assert.Equal(10001, tcp.DestinationPort);
                Assert.StartsWith("TCP 30000 → 10001 [", tcp.Info);

                // 19997 % 3 is 2, so this frame is non-IP: no address, port 0, and Info is the hex
                // of at most its first 48 bytes.
                PacketInfo raw = src.GetRow(19997);
                Assert.Equal(19998, raw.Number);
                Assert.Equal(string.Empty, raw.SourceIP);
                Assert.Equal(0, raw.SourcePort);
                Assert.Equal(PacketParser.Hex(frames[19997], 48), raw.Info);

                // An index equal to Count is past the end and yields null.
                Assert.Null(src.GetRow(20000));
            }
            File.Delete(path);
        }

        [Fact]
        public void StopIndexingKeepsTheRowsCountedSoFar()
        {
            // Large enough that indexing goes on well after the first rows are counted.
            string path = Pcap.Write(Enumerable.Repeat(Mixed(3), 200000).SelectMany(f => f).ToList());
            using (var src = new StreamingPacketSource(path))
            {
                while (src.Count == 0 && src.IsGrowing) Thread.Yield();
                // This stops while indexing is still running, because the loop above exits as soon
                // as the first row is counted.
                src.StopIndexing();
                WaitIndexed(src);
                // The file holds 3 × 200000 = 600000 frames, so the upper bound 599999 shows that
                // stopping really cut indexing short.
                Assert.InRange(src.Count, 1, 599999);
                PacketInfo last = src.GetRow(src.Count - 1);
                // The last kept row's Number equals Count, so the kept rows are the file's first
                // frames with no gaps.
                Assert.Equal(src.Count, last.Number);
                Assert.Null(src.GetRow(src.Count));
            }
            File.Delete(path);
        }

        [Fact]
        public void FilteredSourceHoldsMatchingRowsWithTheirNumbersFromTheWholeFile()
        {
            string path = Pcap.Write(Mixed(1200));
            using (var src = new FilteredStreamingSource(path, p => p.Protocol == "Tcp"))
            {
                WaitIndexed(src);
                // Of 1200 frames, those with i % 3 == 1 are TCP, which gives 400 matches.
                Assert.Equal(400, src.Count);
                Assert.Equal(2, src.GetRow(0).Number);
                PacketInfo last = src.GetRow(399);
                // The last TCP frame is i = 1198: it keeps its whole-file Number 1199 and has
                // destination port 10000 + 1198 = 11198.
                Assert.Equal(1199, last.Number);
                Assert.Equal(10000 + 1198, last.DestinationPort);
                Assert.Null(src.GetRow(400));
            }
            File.Delete(path);
        }

        [Fact]
        public void ReaderReadsBothByteOrdersAndNanosecondsAndStopsAtACutRecord()
        {
            var frames = Mixed(3);
            foreach (bool bigEndian in new[] { false, true })
            {
                string path = Pcap.Write(frames, bigEndian, nano: true, gapMs: 1234, cutLast: 5);
                using (var r = new PcapReader(path))
                {
                    // A classic pcap global header is 24 bytes long, so the first record starts
                    // right after it.
                    Assert.Equal(24, r.FirstRecordOffset);
                    r.SeekToStart();
                    Assert.True(r.ReadNext(true, out var first, out var data));
                    Assert.Equal(frames[0], data);
                    Assert.Equal(24, first.Offset);
                    // Link type 1 is Ethernet in the pcap link-type list.
                    Assert.Equal(1, first.LinkType);
                    Assert.True(r.ReadNext(false, out var second, out _));
                    Assert.Equal(Pcap.Stamp(1, 1234), second.Timestamp);
                    // ReadNext returns false for a record that is cut short instead of returning
                    // partial data.
                    Assert.False(r.ReadNext(true, out _, out _));   // the third record is cut off

                    // Reading by offset gives back the same bytes and timestamp as the sequential
                    // read.
                    Assert.Equal(frames[1], r.ReadDataAt(second.Offset, out var again));
                    Assert.Equal(second.Timestamp, again.Timestamp);
                    // BuildIndex counts only the two complete records.
                    Assert.Equal(2, r.BuildIndex(1, (i, off) => { }, CancellationToken.None, (n, pos) => { }));
                }
                File.Delete(path);
            }
        }

        [Fact]
        public void ReaderRefusesFilesThatAreNotClassicPcap()
        {
            string dir = Path.GetTempPath();
            // These inputs are too short for a header, start with the pcapng block magic, or are
            // plain text.
            var cases = new Dictionary<string, byte[]>
            {
                ["short"] = new byte[10],
                ["pcapng"] = new byte[] { 0x0A, 0x0D, 0x0D, 0x0A }.Concat(new byte[40]).ToArray(),
                ["text"] = Encoding.ASCII.GetBytes("this is not a capture file at all"),
            };
            foreach (var c in cases)
            {
                string path = Path.Combine(dir, $"pra-bad-{c.Key}.pcap");
                File.WriteAllBytes(path, c.Value);
                var ex = Assert.Throws<InvalidDataException>(() => new PcapReader(path));
                // A pcapng file gets its own message; the other rejects mention PCAP.
                Assert.Contains(c.Key == "pcapng" ? "pcapng" : "PCAP", ex.Message);
                File.Delete(path);
            }
        }

        [Fact]
        public void ParserReadsTcpBeforeUdpFallsBackToRawAndParseIpOnlySkipsNonIp()
        {
            // UDP to the L2TP port carries L2TP → PPP → IPv4 → TCP, so the frame yields both layers.
            var inner = new IPv4Packet(System.Net.IPAddress.Loopback, System.Net.IPAddress.Loopback)
            { PayloadPacket = new TcpPacket(40000, 80) { Synchronize = true } };
            // This fills in the computed length and checksum fields, so Bytes forms a well-formed
            // IPv4 packet.
            inner.UpdateCalculatedValues();
            byte[] l2tp = new byte[] { 0x00, 0x02, 0x00, 0x21 }.Concat(inner.Bytes).ToArray();
            byte[] both = Pcap.Udp(1701, 1701, l2tp);
            PacketInfo p = PacketParser.ParseAny(both, LinkLayers.Ethernet, DateTime.Now, 1);
            // Protocol stays Udp from the outer layer, but the ports and Info come from the inner
            // TCP.
            Assert.Equal("Udp", p.Protocol);
            Assert.Equal(40000, p.SourcePort);
            Assert.StartsWith("TCP 40000 → 80 [", p.Info);

            byte[] junk = { 1, 2, 3 };
            // An unknown link type falls back to a raw row whose Info is the bytes in spaced hex.
            PacketInfo raw = PacketParser.ParseAny(junk, (LinkLayers)0x7FFF, DateTime.Now, 2);
            Assert.Equal("01 02 03", raw.Info);
            Assert.Equal(string.Empty, raw.SourceIP);

            Assert.Null(PacketParser.ParseIpOnly(Pcap.NonIp(), LinkLayers.Ethernet, DateTime.Now, 3));
            Assert.Equal("Udp", PacketParser.ParseIpOnly(Pcap.Udp(1, 2, new byte[1]), LinkLayers.Ethernet, DateTime.Now, 4).Protocol);
        }

        [Fact]
        public void FilterHistoryDropsCaseDuplicatesKeepsNewestFirstAndAtMostTwenty()
        {
            var h = new FilterHistory();
            // The other fields are empty, whitespace or null, and the empty histories below show
            // they add nothing.
            for (int i = 0; i < 25; i++)
                FilterHistoryManager.AddCurrentFilter(h, "10.0.0." + i, "", " ", null, "Udp", "");
            FilterHistoryManager.AddCurrentFilter(h, "", "", "", "", "udp", "");

            Assert.Equal(20, h.SrcIPHistory.Count);
            Assert.Equal("10.0.0.24", h.SrcIPHistory[0]);
            // Newest first means entries 24 down to 5 fill the 20 places, and 0 to 4 are dropped.
            Assert.Equal("10.0.0.5", h.SrcIPHistory[19]);
            // "Udp" was added 25 times and counts once, and the later "udp" replaces it as a case
            // duplicate.
            Assert.Equal(new[] { "udp" }, h.ProtocolHistory);
            Assert.Empty(h.SrcPortHistory);
            Assert.Empty(h.DstIPHistory);
            Assert.Empty(h.DstPortHistory);
        }
    }
}
