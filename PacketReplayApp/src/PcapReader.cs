using System;
using System.IO;
using System.Threading;

namespace PacketReplayApp
{
    /// <summary>
    /// クラシック libpcap 形式（24バイトのファイルヘッダ＋16バイトのレコードヘッダ）の読み取り。
    /// 両バイトオーダー、マイクロ秒／ナノ秒のマジックに対応。pcapng は非対応。
    /// </summary>
    public sealed class PcapReader : IDisposable
    {
        public struct Record
        {
            public long Offset;          // レコードヘッダのファイル位置
            public DateTime Timestamp;   // ローカル時刻
            public int LinkType;         // ファイルヘッダのリンク層種別
        }

        private const int FileHeaderSize = 24;
        private const int RecordHeaderSize = 16;
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly FileStream fs;
        private readonly bool swapped;
        private readonly bool nano;
        private readonly int linkType;
        private readonly byte[] hdr = new byte[RecordHeaderSize];
        private byte[] skipBuffer = new byte[2048];
        private long pos;       // FileStream.Position を毎回問い合わせないよう自前で追う
        private long length;    // 末尾を越えたときだけ取り直す（追記中のファイルにも追従）
        private readonly object ioLock = new object();

        public long FirstRecordOffset => FileHeaderSize;
        public long Length => fs.Length;

        /// <param name="indexing">索引作成スレッド専用の順次読みリーダなら true。</param>
        public PcapReader(string path, bool indexing = false)
        {
            // FileShare.ReadWrite lets a writer keep appending. The indexing reader uses a 1 MiB
            // sequential buffer; random readers use 64 KiB.
            fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                indexing ? 1 << 20 : 64 * 1024, indexing ? FileOptions.SequentialScan : FileOptions.RandomAccess);
            try
            {
                var fh = new byte[FileHeaderSize];
                if (!ReadFully(fh, FileHeaderSize))
                    throw new InvalidDataException($"PCAP ファイルではありません（{fs.Length} バイトしかありません）: {path}");

                // Read in machine byte order; a reversed magic means every header field must be
                // byte-swapped.
                uint magic = BitConverter.ToUInt32(fh, 0);
                switch (magic)
                {
                    case 0xA1B2C3D4: break;
                    case 0xA1B23C4D: nano = true; break;
                    case 0xD4C3B2A1: swapped = true; break;
                    case 0x4D3CB2A1: swapped = true; nano = true; break;
                    // This value starts a pcapng file, which is rejected with its own message.
                    case 0x0A0D0D0A:
                        throw new InvalidDataException($"pcapng 形式には対応していません。pcap 形式で保存し直してください: {path}");
                    default:
                        throw new InvalidDataException($"PCAP ファイルではありません（マジック 0x{magic:X8}）: {path}");
                }
                // The link type sits at offset 20 of the file header.
                linkType = (int)U32(fh, 20);
                length = fs.Length;
            }
            catch
            {
                // The constructor throws, so no caller can dispose the stream; it is closed here.
                fs.Dispose();
                throw;
            }
        }

        public void SeekToStart() => SeekTo(FirstRecordOffset);

        public void SeekTo(long offset) => fs.Position = pos = offset;

        /// <summary>
        /// 現在位置のレコードを読み、次のレコードへ進む。ファイル末尾や途中で切れた最終レコードでは false。
        /// copyData=false ならデータは読み飛ばし（data は null）。
        /// </summary>
        public bool ReadNext(bool copyData, out Record rec, out byte[] data)
        {
            rec = default(Record);
            data = null;
            long offset = pos;
            if (!ReadFully(hdr, RecordHeaderSize)) return false;

            uint sec = U32(hdr, 0), frac = U32(hdr, 4), incl = U32(hdr, 8);
            // The file length is re-read only when the cached value is too short. A record still
            // cut short after that ends reading, with pos already past its header.
            if (pos + incl > length && pos + incl > (length = fs.Length)) return false;

            rec.Offset = offset;
            rec.LinkType = linkType;
            // Nanoseconds / 100 gives ticks; microseconds * 10 gives ticks. Example: 500000 µs
            // becomes 5,000,000 ticks = 0.5 s.
            rec.Timestamp = Epoch.AddSeconds(sec).AddTicks(nano ? frac / 100 : frac * 10L).ToLocalTime();

            // 読み飛ばしもシークせずに読む（シークはバッファを捨てるため索引作成が遅くなる）
            if (!copyData && skipBuffer.Length < incl) skipBuffer = new byte[incl];
            byte[] buf = copyData ? new byte[incl] : skipBuffer;
            if (!ReadFully(buf, (int)incl)) return false;
            if (copyData) data = buf;
            return true;
        }

        /// <summary>指定位置の1レコードを読む（描画中の別スレッドからも呼ばれるためロックする）。</summary>
        public byte[] ReadDataAt(long offset, out Record rec)
        {
            // SeekTo and the read share fs and pos, so both must happen under one lock.
            lock (ioLock)
            {
                SeekTo(offset);
                if (!ReadNext(true, out rec, out byte[] data))
                    throw new EndOfStreamException($"レコードを読めません（オフセット {offset}）");
                return data;
            }
        }

        /// <summary>
        /// 先頭から走査し、every 件ごとのレコード位置を onCheckpoint(序数, 位置) に渡す。
        /// 進捗は onProgress(件数, バイト位置)。中止されたらそこまでの件数を返す。
        /// </summary>
        public int BuildIndex(int every, Action<int, long> onCheckpoint, CancellationToken token, Action<int, long> onProgress)
        {
            SeekToStart();
            int n = 0;
            while (!token.IsCancellationRequested)
            {
                if (!ReadNext(false, out Record rec, out _)) break;
                // Checkpoints fall on ordinals 0, every, 2*every, …; every must be above 0, or the
                // modulo throws.
                if (n % every == 0) onCheckpoint?.Invoke(n, rec.Offset);
                n++;
                // Progress is reported every 256 records, plus once at the end.
                if ((n & 255) == 0) onProgress?.Invoke(n, pos);
            }
            onProgress?.Invoke(n, pos);
            return n;
        }

        private bool ReadFully(byte[] buf, int len)
        {
            int got = 0;
            while (got < len)
            {
                int r = fs.Read(buf, got, len - got);
                // Zero bytes read means end of file; a partial read leaves pos advanced by what
                // was read.
                if (r <= 0) return false;
                got += r;
                pos += r;
            }
            return true;
        }

        private uint U32(byte[] b, int i)
        {
            uint v = BitConverter.ToUInt32(b, i);
            // Reverses the four bytes, e.g. 0x01020304 becomes 0x04030201.
            return swapped ? (v >> 24) | ((v >> 8) & 0xFF00) | ((v << 8) & 0xFF0000) | (v << 24) : v;
        }

        public void Dispose()
        {
            fs.Dispose();
        }
    }
}
