using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows.Forms;
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;
using Xunit;

namespace PacketReplayApp.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Must match MainForm's history path.
        /// </summary>
        private static readonly string HistoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PacketReplayApp", "filter_history.json");

        /// <summary>Shows a MainForm as Program does, with Npcap present, and hands it to the body.</summary>
        private static void WithForm(Action<MainForm> body)
        {
            using (new NpcapKey(true))
                Ui.Run(() =>
                {
                    using (var form = new MainForm())
                    {
                        form.Show();
                        // Only LoadInterfaces enables sending, so this waits for OnShown to
                        // finish.
                        Ui.WaitFor(() => form.btnSend.Enabled, "the interface list");
                        body(form);
                        form.Close();
                    }
                });
        }

        private static void OpenAndWait(MainForm form, string path, int rows)
        {
            form.OpenFile(path);
            // Also waits for the progress dialog to close, so no indexing is still running when
            // the body continues.
            Ui.WaitFor(() => form.listView.Source.Count == rows && !form.listView.Source.IsGrowing
                             && !Application.OpenForms.OfType<IndexProgressDialog>().Any(), "indexing");
        }

        [Fact]
        public void StartListsTheInterfacesAndEnablesSending()
        {
            WithForm(form =>
            {
                var lo = form.cmbInterface.Items.Cast<InterfaceItem>().Single(i => i.Device.Name == "lo");
                Assert.Equal("lo", lo.Name);
                Assert.False(form.btnStop.Enabled);
            });
        }

        [Fact]
        public void OpeningAFileFillsTheList()
        {
            string path = Pcap.Write(Enumerable.Range(0, 300).Select(i => Pcap.Udp(5000, 6000 + i, new byte[8])).ToList());
            WithForm(form =>
            {
                OpenAndWait(form, path, 300);
                Assert.IsType<StreamingPacketSource>(form.listView.Source);
                // Row 299 is the 300th frame, port 6000 + 299.
                Assert.Equal(6299, form.listView.Source.GetRow(299).DestinationPort);
            });
            File.Delete(path);
        }

        /// <summary>Runs the body with no filter history, then puts the user's own file back.</summary>
        private static void KeepingHistory(Action body)
        {
            string saved = File.Exists(HistoryPath) ? File.ReadAllText(HistoryPath) : null;
            // Starts with no history so the reloaded box shows only this test's entries.
            File.Delete(HistoryPath);
            try { body(); }
            finally { if (saved != null) File.WriteAllText(HistoryPath, saved); else File.Delete(HistoryPath); }
        }

        private static void Filter(MainForm form, int box, string text, int rows)
        {
            form.filters[box].FilterText = text;
            form.btnApply.PerformClick();
            Ui.WaitFor(() => !form.listView.Source.IsGrowing && form.listView.Source.Count == rows, "the filter scan");
        }

        [Fact]
        public void ApplyNarrowsTheListAndTheHistoryComesBackAfterARestart()
        {
            // Frames 0, 3, …, 27 are TCP: 10 rows. The second is frame 3, numbered 4.
            string path = Pcap.Write(Enumerable.Range(0, 30).Select(i => i % 3 == 0 ? Pcap.Tcp(7000, 80) : Pcap.Udp(7000, 53, new byte[4])).ToList());
            KeepingHistory(() =>
            {
                WithForm(form =>
                {
                    OpenAndWait(form, path, 30);
                    // The padding checks that filter text is trimmed.
                    form.filters[1].FilterText = " 7000 ";
                    Filter(form, 4, "TCP", 10);
                    Assert.Equal(4, form.listView.Source.GetRow(1).Number);

                    form.filters[1].FilterText = "";
                    // All boxes blank gives a null predicate and the unfiltered source.
                    Filter(form, 4, "", 30);
                    Assert.IsType<StreamingPacketSource>(form.listView.Source);
                });
                Assert.True(File.Exists(HistoryPath));
                WithForm(form =>
                {
                    var box = form.filters[4].Controls[0].Controls.OfType<ComboBox>().Single();
                    // The test expects blank values not to enter the history.
                    Assert.Equal(new object[] { "TCP" }, box.Items.Cast<object>());
                });
            });
            File.Delete(path);
        }

        [Fact]
        public void EditedUdpPayloadIsWhatTheReplayPutsOnLoopback()
        {
            var frames = new[] { Pcap.Udp(47000, 47001, Encoding.ASCII.GetBytes("hello A")),
                                 Pcap.Udp(47000, 47001, Encoding.ASCII.GetBytes("hello B")) };
            // A 200 ms gap gives the replay a measurable minimum duration.
            string path = Pcap.Write(frames, gapMs: 200);
            var seen = new List<byte[]>();
            var cap = LibPcapLiveDeviceList.New().Single(d => d.Name == "lo");
            cap.Open(DeviceModes.None, 20);
            cap.Filter = "udp port 47001";
            cap.OnPacketArrival += (s, e) => { lock (seen) seen.Add(e.GetPacket().Data); };
            cap.StartCapture();
            try
            {
                KeepingHistory(() => WithForm(form =>
                {
                    OpenAndWait(form, path, 2);
                    form.cmbInterface.SelectedItem = form.cmbInterface.Items.Cast<InterfaceItem>().Single(i => i.Device.Name == "lo");

                    // EditRow blocks in a modal dialog; this timer runs inside the dialog's
                    // message loop to edit and press OK.
                    var editor = new Timer { Interval = 200 };
                    editor.Tick += (s, e) =>
                    {
                        var dlg = Application.OpenForms.OfType<UdpDataEditDialog>().FirstOrDefault();
                        if (dlg == null) return;
                        editor.Stop();
                        var grid = dlg.Controls.OfType<DataGridView>().Single();
                        grid.CurrentCell = grid[0, 0];
                        grid.BeginEdit(true);
                        // Replaces the first payload byte, 'h', with 0x4A.
                        grid.EditingControl.Text = "4a";
                        grid.EndEdit();
                        dlg.Controls.OfType<Button>().Single(b => b.Text.StartsWith("OK")).PerformClick();
                    };
                    editor.Start();
                    form.EditRow(0);
                    editor.Dispose();
                    Filter(form, 3, "47001", 2);   // rows are read again from the file: only the kept bytes carry the edit

                    var started = DateTime.Now;
                    form.btnSend.PerformClick();
                    Assert.False(form.btnSend.Enabled);
                    Ui.WaitFor(() => form.btnSend.Enabled, "the replay");
                    // The lower bound allows timer slack below the 200 ms gap.
                    Assert.InRange((DateTime.Now - started).TotalMilliseconds, 180, 5000);
                    Assert.Equal("送信終了: 2 パケット送信しました", form.lblStatus.Text);
                    Ui.WaitFor(() => { lock (seen) return seen.Count >= 2; }, "the capture");
                }));
            }
            finally
            {
                cap.StopCapture();
                cap.Close();
                File.Delete(path);
            }
            byte[] edited = (byte[])frames[0].Clone();
            // The 7-byte payload ends the frame, so its first byte is at Length - 7.
            edited[edited.Length - 7] = 0x4A;
            Assert.Equal(edited, seen[0]);
            Assert.Equal(frames[1], seen[1]);
        }

        [Fact]
        public void EditorEditsOnlyThePayloadOfAPaddedFrameAndTheEmptyPlaceholderLetsTheCursorGo()
        {
            // A 2-byte UDP payload makes a 44-byte frame, zero-padded to 60 bytes; payload bytes
            // sit at 42 and 43.
            byte[] Padded(byte[] payload) { var f = new byte[60]; Pcap.Udp(47000, 47001, payload).CopyTo(f, 0); return f; }
            Ui.Run(() =>
            {
                var p = PacketParser.ParseAny(Padded(new byte[] { 0x41, 0x42 }), LinkLayers.Ethernet, DateTime.Now, 1);
                using (var dlg = new UdpDataEditDialog(p))
                {
                    dlg.Show();
                    var grid = dlg.Controls.OfType<DataGridView>().Single();
                    // Two payload cells plus an empty placeholder; the padding is not shown.
                    Assert.Equal(new object[] { "41", "42", "" }, new[] { grid[0, 0].Value, grid[1, 0].Value, grid[2, 0].Value });
                    grid.CurrentCell = grid[1, 0];
                    grid.BeginEdit(true);
                    grid.EditingControl.Text = "4a";
                    grid.EndEdit();
                    dlg.Controls.OfType<Button>().Single(b => b.Text.StartsWith("OK")).PerformClick();
                }
                Assert.Equal(0x4A, p.RawData[43]);
                // Padding bytes 44 to 59 stay zero.
                Assert.All(p.RawData.Skip(44), b => Assert.Equal(0, b));

                using (var dlg = new UdpDataEditDialog(PacketParser.ParseAny(Padded(new byte[0]), LinkLayers.Ethernet, DateTime.Now, 2)))
                {
                    dlg.Show();
                    var grid = dlg.Controls.OfType<DataGridView>().Single();
                    grid.CurrentCell = grid[0, 0];
                    grid.BeginEdit(true);   // a click or F2 on the placeholder
                    grid.CurrentCell = grid[1, 0];
                    Assert.Equal(1, grid.CurrentCell.ColumnIndex);
                }
            });
        }

        [Fact]
        public void FilterPredicateIgnoresBlanksAndCaseAndComparesWhatTheListShows()
        {
            var udp = PacketParser.ParseAny(Pcap.Udp(1234, 53, new byte[4]), LinkLayers.Ethernet, DateTime.Now, 1);
            var raw = PacketParser.ParseAny(Pcap.NonIp(), LinkLayers.Ethernet, DateTime.Now, 2);

            // Blank, whitespace and null entries all count as empty.
            Assert.Null(MainForm.BuildPredicate(new[] { "", " ", null, "", "\t", "" }));
            Assert.True(MainForm.BuildPredicate(new[] { " 127.0.0.1", "1234", "", "53 ", "UDP", udp.Length.ToString() })(udp));
            Assert.False(MainForm.BuildPredicate(new[] { "", "", "", "54", "udp", "" })(udp));
            // "-" is the displayed port of a non-IP frame, so it matches only that frame.
            Assert.True(MainForm.BuildPredicate(new[] { "", "-", "", "", "", "" })(raw));
            Assert.False(MainForm.BuildPredicate(new[] { "", "-", "", "", "", "" })(udp));
        }

        [Fact]
        public void ListKeysClampToTheRowsAndThePlayheadScrollsIntoView()
        {
            Ui.Run(() =>
            {
                var rows = Enumerable.Range(1, 100).Select(n => new PacketInfo { Number = n }).ToList();
                // Sized for ten rows under the header, using the same 26 and 22 pixel measures as
                // the hit tests below.
                using (var form = new Form { ClientSize = new System.Drawing.Size(400, 26 + 22 * 10) })
                using (var list = new KeyList { Dock = DockStyle.Fill, Source = new InMemoryPacketSource(rows) })
                {
                    form.Controls.Add(list);
                    form.Show();
                    // End selects the last row; PageDown at the end stays on it.
                    list.Key(Keys.End);
                    Assert.Equal(new[] { 99 }, list.SelectedIndices);
                    list.Key(Keys.PageDown);
                    Assert.Equal(new[] { 99 }, list.SelectedIndices);
                    list.Key(Keys.Home);
                    // Up on the first row stays there.
                    list.Key(Keys.Up);
                    Assert.Equal(new[] { 0 }, list.SelectedIndices);
                    Assert.Equal(0, list.HitTest(new System.Drawing.Point(5, 30)).RowIndex);

                    list.EnsureVisiblePlayhead(50);   // the playhead sits a third of the way down
                    // Row 50 is in the fourth visible row, so the view starts at row 47.
                    Assert.Equal(50, list.HitTest(new System.Drawing.Point(5, 26 + 22 * 3 + 5)).RowIndex);
                    // A point in the header hits no row.
                    Assert.Equal(-1, list.HitTest(new System.Drawing.Point(5, 5)).RowIndex);
                }
            });
        }

        private sealed class KeyList : PacketListView
        {
            /// <summary>
            /// Exposes the protected key handler to the test.
            /// </summary>
            public void Key(Keys k) => OnKeyDown(new KeyEventArgs(k));
        }

        [Fact]
        public void ActivityDotLightsOnlyOnANewIncreaseAndGoesOutAfterItsTicks()
        {
            var nic = new CountingNic();
            var item = new InterfaceItem { Nic = nic };
            nic.Bytes = 100;
            Assert.False(item.UpdateActivity(3));   // the first reading is only the baseline
            nic.Bytes = 150;
            Assert.True(item.UpdateActivity(3));
            Assert.True(item.IsActive);
            nic.Bytes = 120;                        // a lower reading is a new baseline, not a hit
            Assert.False(item.UpdateActivity(3));
            // The hit lasts 3 calls; the call that turns the dot off returns true because its
            // state changed.
            Assert.False(item.UpdateActivity(3));
            Assert.True(item.UpdateActivity(3));
            Assert.False(item.IsActive);
        }

        private sealed class CountingNic : NetworkInterface
        {
            public long Bytes;
            public override IPInterfaceStatistics GetIPStatistics() => new Stats { Received = Bytes };

            private sealed class Stats : IPInterfaceStatistics
            {
                public long Received;
                public override long BytesReceived => Received;
                public override long BytesSent => 0;
                public override long IncomingPacketsDiscarded => 0;
                public override long IncomingPacketsWithErrors => 0;
                public override long IncomingUnknownProtocolPackets => 0;
                public override long NonUnicastPacketsReceived => 0;
                public override long NonUnicastPacketsSent => 0;
                public override long OutgoingPacketsDiscarded => 0;
                public override long OutgoingPacketsWithErrors => 0;
                public override long OutputQueueLength => 0;
                public override long UnicastPacketsReceived => 0;
                public override long UnicastPacketsSent => 0;
            }
        }
    }
}
