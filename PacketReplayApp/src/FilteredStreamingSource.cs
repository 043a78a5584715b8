/*
 * Exposes the capture-file packets that satisfy a predicate as a row source. It opens two readers:
 * one for row reads and one owned by the scan thread started from the constructor. The UI
 * synchronization context is captured at construction, so CountChanged handlers run on the
 * creating thread when one exists. Dispose cancels the scan and releases the row reader.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PacketDotNet;

namespace PacketReplayApp
{
    /// <summary>
    /// Large-capture safe PacketListView filter:
    /// the source file is scanned in a background thread from its beginning (CountChanged every 500 matches),
    /// matching record offsets and packet numbers are stored as a compact index (12 bytes/row), and individual
    /// rows are parsed on demand from a shared reader that locks internally (VirtualMode calls arrive concurrently).
    /// </summary>
    public sealed class FilteredStreamingSource : IPacketSource, IDisposable
    {
        /// <summary>
        /// Scanning stops at this many matches and Capped turns true. At 12 bytes per row, the two
        /// lists then hold at least 240 MB.
        /// </summary>
        private const int MaxMatches = 20_000_000;

        private readonly string path;
        private readonly Func<PacketInfo, bool> predicate;
        private readonly List<long> matchOffsets = new List<long>();
        /// <summary>
        /// Parallel to matchOffsets: entry i of both lists belongs to filtered row i. Both are
        /// appended under idxLock so they stay the same length.
        /// </summary>
        private readonly List<int> matchNumbers = new List<int>();
        private readonly object idxLock = new object();
        private readonly PcapReader randomReader;   // GetRow 用（PcapReader 内でロック）
        private readonly SynchronizationContext uiCtx;
        /// <summary>
        /// Published after each append, and GetRow accepts only indices below it.
        /// </summary>
        private volatile int count;
        private volatile bool scanning;
        private volatile bool capped;
        private Thread scanThread;
        private CancellationTokenSource cts;

        public event EventHandler CountChanged;
        public int Count => count;
        public bool IsGrowing => scanning;
        public bool Capped => capped;

        public FilteredStreamingSource(string path, Func<PacketInfo, bool> predicate)
        {
            this.path = path;
            this.predicate = predicate;
            // Null when the object is built on a thread without a context; RaiseCountChanged then
            // calls handlers directly on the scan thread.
            uiCtx = SynchronizationContext.Current;
            randomReader = new PcapReader(path);
            StartScan();
        }

        private void StartScan()
        {
            scanning = true;
            cts = new CancellationTokenSource();
            scanThread = new Thread(() => ScanLoop(cts.Token))
            {
                IsBackground = true,
                Name = "PcapFilterScan"
            };
            scanThread.Start();
        }

        private void ScanLoop(CancellationToken token)
        {
            try
            {
                using (var reader = new PcapReader(path))
                {
                    reader.SeekToStart();
                    // pktNum counts every record read, matched or not, so each stored number is
                    // the packet's 1-based position in the whole file, not in the filtered list.
                    int pktNum = 0, lastReported = 0;
                    while (!token.IsCancellationRequested &&
                           reader.ReadNext(copyData: true, out var rec, out var data))
                    {
                        int num = ++pktNum;
                        var pkt = PacketParser.ParseAny(data, (LinkLayers)rec.LinkType, rec.Timestamp, num);
                        if (predicate(pkt))
                        {
                            lock (idxLock)
                            {
                                matchOffsets.Add(rec.Offset);
                                matchNumbers.Add(num);
                            }
                            count = matchOffsets.Count;
                            if (count >= MaxMatches) { capped = true; break; }
                            // Throttles notifications: when matches reach 1200, events fire at 500
                            // and 1000, and the remainder is reported by the final raise in
                            // finally.
                            if (count - lastReported >= 500) { lastReported = count; RaiseCountChanged(); }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("フィルタ先読み走査エラー", ex);
            }
            finally
            {
                // Runs after normal end, cancellation, the cap or an exception, so IsGrowing
                // always ends false and listeners get one last count.
                scanning = false;
                RaiseCountChanged();
            }
        }

        public PacketInfo GetRow(int index)
        {
            // Bounded by the published count, so an index the scan has not reached yet returns
            // null.
            if (index < 0 || index >= count) return null;
            long off;
            int num;
            lock (idxLock)
            {
                off = matchOffsets[index];
                num = matchNumbers[index];
            }
            try
            {
                // Uses the shared row reader, not the scan reader, so rows can be served while the
                // scan runs. A read or parse failure is logged and yields null.
                var data = randomReader.ReadDataAt(off, out var rec);
                return PacketParser.ParseAny(data, (LinkLayers)rec.LinkType, rec.Timestamp, num);
            }
            catch (Exception ex)
            {
                Logger.Error($"フィルタ行読取失敗 index={index}", ex);
                return null;
            }
        }

        private void RaiseCountChanged()
        {
            var h = CountChanged;
            if (h == null) return;
            // Post is asynchronous, so the handler runs later and may see a larger Count than at
            // the moment of raising.
            if (uiCtx != null) uiCtx.Post(_ => h(this, EventArgs.Empty), null);
            else h(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            try { cts?.Cancel(); } catch { }
            // Waits at most 500 ms. If the thread is still alive, the row reader is disposed
            // anyway while the scan keeps its own reader until it sees the cancellation.
            try { if (scanThread != null && scanThread.IsAlive) scanThread.Join(500); } catch { }
            randomReader?.Dispose();
        }
    }
}
