using System;

namespace PacketReplayApp
{
    /// <summary>
    /// 一覧の1行分のパケット情報。
    /// </summary>
    public class PacketInfo
    {
        public int Number { get; set; }
        public DateTime Timestamp { get; set; }
        public string SourceIP { get; set; }
        public string DestinationIP { get; set; }
        public int SourcePort { get; set; }
        public int DestinationPort { get; set; }
        public string Protocol { get; set; }
        public int Length { get; set; }
        /// <summary>
        /// The whole frame as read from the file; EditRow replaces it with the kept edited bytes.
        /// </summary>
        public byte[] RawData { get; set; }
        public string Info { get; set; }
    }
}
