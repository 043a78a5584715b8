/*
 * Turns raw captured bytes into PacketInfo records using PacketDotNet. ParseIpOnly skips frames
 * without an IP layer and lets parse errors reach the caller. ParseAny always returns a record,
 * catching any failure and keeping only a hex preview. Both paths end in FillPortInfo, which sets
 * the ports and builds the Info text from a protocol summary and Hex's first 48 bytes.
 */
using System;
using System.Windows.Forms;
using PacketDotNet;

namespace PacketReplayApp
{
    /// <summary>
    /// Extracts IP / TCP / UDP information from a raw packet.
    /// </summary>
    public static class PacketParser
    {
        /// <summary>
        /// Builds packet info from the IP layer and its ports. Returns null when
        /// the packet holds no IP layer.
        /// </summary>
        public static PacketInfo ParseIpOnly(byte[] data, LinkLayers link, DateTime ts, int number)
        {
            // There is no try/catch here, so any exception thrown while parsing reaches the
            // caller.
            Packet pkt = Packet.ParsePacket(link, data);
            IPPacket ip = pkt.Extract<IPPacket>();
            if (ip == null) return null;

            PacketInfo info = new PacketInfo
            {
                Number          = number,
                Timestamp       = ts,
                SourceIP        = ip.SourceAddress.ToString(),
                DestinationIP   = ip.DestinationAddress.ToString(),
                Protocol        = ip.Protocol.ToString(),
                Length          = data.Length,
                RawData         = data
            };
            FillPortInfo(pkt, info);
            return info;
        }

        /// <summary>
        /// Tries IP/TCP/UDP. Falls back gracefully to whatever we got.
        /// </summary>
        public static PacketInfo ParseAny(byte[] data, LinkLayers link, DateTime ts, int number)
        {
            // The fields start empty, so a non-IP frame or a failed parse still gives a usable
            // record; a null array gives Length 0.
            PacketInfo info = new PacketInfo
            {
                Number          = number,
                Timestamp       = ts,
                Length          = data != null ? data.Length : 0,
                RawData         = data,
                SourceIP        = string.Empty,
                DestinationIP   = string.Empty,
                Protocol        = string.Empty
            };
            try
            {
                Packet pkt = Packet.ParsePacket(link, data);
                IPPacket ip = pkt.Extract<IPPacket>();
                if (ip != null)
                {
                    info.SourceIP      = ip.SourceAddress.ToString();
                    info.DestinationIP = ip.DestinationAddress.ToString();
                    info.Protocol      = ip.Protocol.ToString();
                }
                // This also runs without an IP layer; Protocol then stays empty, so Info holds
                // only the hex preview.
                FillPortInfo(pkt, info);
            }
            catch
            {
                // raw fallback – just keep the bytes, no IPs available
                info.Info = Hex(data, 48);
            }
            return info;
        }

        private static void FillPortInfo(Packet pkt, PacketInfo info)
        {
            TcpPacket tcp = pkt.Extract<TcpPacket>();
            UdpPacket udp = pkt.Extract<UdpPacket>();
            string baseText;
            // TCP is checked before UDP; when neither is present, the summary falls back to the
            // protocol name.
            if (tcp != null)
            {
                info.SourcePort      = tcp.SourcePort;
                info.DestinationPort = tcp.DestinationPort;
                baseText = $"TCP {tcp.SourcePort} → {tcp.DestinationPort} [{tcp.Flags}]";
            }
            else if (udp != null)
            {
                info.SourcePort      = udp.SourcePort;
                info.DestinationPort = udp.DestinationPort;
                baseText = $"UDP {udp.SourcePort} → {udp.DestinationPort}";
            }
            else
            {
                baseText = info.Protocol ?? string.Empty;
            }

            string hex = Hex(info.RawData, 48);
            // If the hex is empty, only the summary is used, and the reverse; otherwise they are
            // joined, e.g. "UDP 53 → 1024 | 0A FF".
            info.Info = string.IsNullOrEmpty(hex) ? baseText :
                        (string.IsNullOrEmpty(baseText) ? hex : baseText + " | " + hex);
        }

        public static string Hex(byte[] d, int max)
        {
            if (d == null || d.Length == 0) return string.Empty;
            int n = Math.Min(d.Length, max);
            // Each byte takes three chars (two hex digits and a space); at most max bytes are
            // shown.
            char[] c = new char[n * 3];
            for (int i = 0; i < n; i++)
            {
                int v = d[i];
                int p = i * 3;
                c[p]     = Hx(v >> 4);
                c[p + 1] = Hx(v & 0xF);
                c[p + 2] = ' ';
            }
            // Leaving out the last char drops the trailing space: {0x0A, 0xFF} gives "0A FF".
            return new string(c, 0, c.Length - 1);
        }

        /// <summary>
        /// Maps a nibble from 0 to 15 to '0'–'9' or 'A'–'F', so 11 gives 'B'.
        /// </summary>
        private static char Hx(int v) { return (char)(v < 10 ? '0' + v : 'A' + v - 10); }
    }
}
