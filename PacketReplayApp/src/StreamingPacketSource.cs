/*
 * Serves packet rows from a capture file without loading it all into memory. A background thread
 * scans the file with PcapReader.BuildIndex, adds the byte offset of every 8192nd record to a
 * checkpoint list shared under idxLock, and updates count and indexedBytes as it goes. GetRow
 * answers from a cached window of rows. On a miss, LoadWindow seeks the separate randomReader to
 * the nearest checkpoint, skips forward, and parses a new window. Dispose cancels the indexer,
 * waits briefly for it, then closes the random reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SharpPcap;
using SharpPcap.LibPcap;
using PacketDotNet;
using System.IO; // 追加

namespace PacketReplayApp
{
    // 巨大ファイル向け：PCAP を全件メモリに載せず「行単位」で読む（先頭→末尾追尾）
    public sealed class StreamingPacketSource : IPacketSource, IDisposable
    {
        public event EventHandler CountChanged;
        public int Count => count;
        public bool IsGrowing => indexing;
        public string FilePath => path;
        public long FileLength { get { return randomReader.Length; } }   // 取り終えた分（indexedBytes）とは別物
        public long IndexedBytes { get { return indexedBytes; } }

        public void StopIndexing()
        {
            try { cts?.Cancel(); } catch { }
        }

        private const int CheckpointEvery = 8192;
        private const int WindowSize = 512;
        private const int LookBack = 128;

        private readonly string path;
        private readonly List<long> checkpoints = new List<long>();
        private readonly object idxLock = new object();
        private readonly PcapReader randomReader;
        private readonly SynchronizationContext uiCtx;

        private volatile int count;
        private volatile bool indexing;
        private Thread indexThread;
        private CancellationTokenSource cts;

        // v2.10.84：索引作成中の進捗表示用。
        private long indexedBytes;            // 取り終えたバイト数（0＝わからない）
        private int lastNotifyTick;           // CountChanged の発火間隔調整（入力ダイアログ生存のため）

        private int cacheStart = -1;
        private PacketInfo[] cache = Array.Empty<PacketInfo>();

        public StreamingPacketSource(string path)
        {
            this.path = path;
            this.uiCtx = SynchronizationContext.Current;
            randomReader = new PcapReader(path);          // チェックポイント読み専用（indexing=false）
            // The first record's offset is stored here, so checkpoints[0] already exists when
            // LoadWindow runs, even before the indexer has reported anything.
            lock (idxLock) checkpoints.Add(randomReader.FirstRecordOffset);
            StartIndexing();
        }

        private void StartIndexing()
        {
            indexing = true;
            cts = new CancellationTokenSource();
            indexThread = new Thread(() => IndexLoop(cts.Token)) { IsBackground = true, Name = "PcapIndexer" };
            indexThread.Start();
        }

        private void IndexLoop(CancellationToken token)
        {
            try
            {
                using (var indexer = new PcapReader(path, true))
                {
                    int total = indexer.BuildIndex(CheckpointEvery, (idx, off) =>
                    {
                        lock (idxLock)
                        {
                            // An offset is appended only when idx is exactly the next expected
                            // multiple. For example, with 2 entries, idx 16384 gives 2 and is
                            // added. A callback for idx 0 gives 0, which does not match the count
                            // of 1, so it is ignored because the constructor already stored that
                            // entry.
                            if (checkpoints.Count == idx / CheckpointEvery)
                                checkpoints.Add(off);
                        }
                    }, token,
                    // v2.10.84：序数とバイトを受け取って進捗と通知間隔を更新する
                    (cnt, pos) =>
                    {
                        count = cnt;
                        indexedBytes = pos;

                        // 入力ダイアログを生かすため、通知は最大6〜7回/秒に間引く
                        int tick = Environment.TickCount;
                        // Subtracting the two tick values keeps this test correct when
                        // Environment.TickCount wraps around.
                        if (tick - lastNotifyTick < 150) return;
                        lastNotifyTick = tick;

                        RaiseCountChanged();
                    });

                    // The returned total and the full length replace the last throttled progress
                    // values, which may be behind.
                    count = total;
                    indexedBytes = indexer.Length;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("ストリーミング索引作成エラー", ex);
            }
            finally
            {
                // This runs after completion, cancellation or an error, so IsGrowing always turns
                // false and one final notification is always raised.
                indexing = false;
                RaiseCountChanged();
            }
        }

        public PacketInfo GetRow(int index)
        {
            // The count can still grow while indexing runs, so an index past the current count
            // returns null for now.
            if (index < 0 || index >= count) return null;

            int ci = index - cacheStart;
            if (cacheStart >= 0 && ci >= 0 && ci < cache.Length && cache[ci] != null)
                return cache[ci];

            LoadWindow(index);

            ci = index - cacheStart;
            if (ci < 0 || ci >= cache.Length) return null;
            return cache[ci];
        }

        private void LoadWindow(int index)
        {
            // For example, index 10000 gives target 9872 and checkpoint 1 (9872 / 8192). The
            // reader seeks to record 8192, skips 1680 records, and reads rows 9872 to 10383, which
            // places the requested row 128 into the window.
            int target = Math.Max(0, index - LookBack);

            long seekOffset;
            int seekIdx;
            lock (idxLock)
            {
                // If the indexer has not reached the needed checkpoint yet, the index is clamped
                // to the last known checkpoint, and the loop below skips more records.
                int cpIdx = Math.Min(target / CheckpointEvery, checkpoints.Count - 1);
                seekOffset = checkpoints[cpIdx];
                seekIdx = cpIdx * CheckpointEvery;
            }

            try
            {
                randomReader.SeekTo(seekOffset);
                for (int s = seekIdx; s < target; s++)
                {
                    if (!randomReader.ReadNext(false, out _, out _))
                    {
                        // If the file ends before target, the window starts where reading stopped,
                        // and GetRow then returns null for the requested index.
                        target = s;
                        break;
                    }
                }

                var window = new PacketInfo[WindowSize];
                int n = 0;
                for (int w = 0; w < WindowSize; w++)
                {
                    PcapReader.Record r;
                    byte[] data;
                    if (!randomReader.ReadNext(true, out r, out data)) break;
                    // The row number passed to the parser is 1-based, so row number target + 1 is
                    // stored at cache position 0.
                    window[w] = PacketParser.ParseAny(data, (LinkLayers)r.LinkType, r.Timestamp, target + w + 1);
                    n++;
                }

                cacheStart = target;
                cache = n == WindowSize ? window : window.Take(n).ToArray();
            }
            catch (Exception ex)
            {
                Logger.Error($"窓読み失敗 index={index}", ex);
                // After a failed read, the cache is cleared so that the next GetRow misses and
                // tries again.
                cacheStart = -1;
                cache = Array.Empty<PacketInfo>();
            }
        }

        private void RaiseCountChanged()
        {
            var handler = CountChanged;
            if (handler == null) return;

            // Post runs the handler asynchronously on the captured context, so the indexer thread
            // does not wait for subscribers.
            if (uiCtx != null)
                uiCtx.Post(_ => handler(this, EventArgs.Empty), null);
            else
                handler(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            try { cts?.Cancel(); } catch { }
            // Join waits at most 500 ms. The thread is a background thread, so it cannot keep the
            // process alive if it is still running.
            try { if (indexThread != null && indexThread.IsAlive) indexThread.Join(500); } catch { }
            randomReader?.Dispose();
        }
    }
}
