/*
 * Decides whether Npcap, or a WinPcap-style install, is present by probing two registry keys and a
 * folder under the system directory. If none is found, it offers to run an installer shipped next
 * to the executable. EnsureInstalled blocks the calling thread through message boxes and while the
 * installer runs, then probes again.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;

namespace PacketReplayApp
{
    /// <summary>
    /// 送信・キャプチャに必須の Npcap 導入確認と、未導入時の案内。
    /// exe と同じフォルダに同梱した npcap インストーラをそのまま実行する。
    /// </summary>
    public static class NpcapChecker
    {
        /// <summary>Npcap が導入済みか。</summary>
        public static bool IsInstalled()
        {
            // Each probe is guarded on its own, so an access or I/O error only skips that probe;
            // the first probe that finds something returns true.
            try { using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\npcap")) { if (k != null) return true; } }
            catch { }
            try { using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WinPcap")) { if (k != null) return true; } }
            catch { }
            try
            {
                if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Npcap")))
                    return true;
            }
            catch { }
            return false;
        }

        /// <summary>同梱インストーラ（exe直下の npcap-*.exe）のパス。無ければ null。</summary>
        public static string FindBundledInstaller()
        {
            try
            {
                // If several matching files exist, the first one listed by GetFiles is used, and
                // that order is not guaranteed to follow version.
                string[] files = Directory.GetFiles(Application.StartupPath, "npcap-*.exe");
                if (files.Length > 0) return files[0];
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Npcap が無ければ、導入を勧める（y/n）。同梱インストーラが見つかれば起動する。
        /// 戻り値: Npcap が利用可能なら true。
        /// </summary>
        public static bool EnsureInstalled(IWin32Window owner)
        {
            if (IsInstalled()) return true;

            string installer = FindBundledInstaller();
            if (installer == null)
            {
                MessageBox.Show(owner,
                    "パケットの送信・キャプチャには Npcap が必要です。\n\n" +
                    "https://npcap.com/ から Npcap をインストールしてください。",
                    "Npcap が必要です", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            DialogResult r = MessageBox.Show(owner,
                "パケットの送信・キャプチャには Npcap が必要です。\n\n" +
                "今すぐ Npcap をインストールしますか？\n" +
                "（表示されるインストーラの画面に従って進めてください）",
                "Npcap が必要です", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Any answer other than Yes, including closing the box, reports Npcap as unavailable.
            if (r != DialogResult.Yes) return false;

            try
            {
                Logger.Info($"同梱Npcapインストーラを起動: {installer}");
                var psi = new ProcessStartInfo
                {
                    FileName = installer,   // 管理者権限を自己要求（UseShellExecute=trueで起動）
                    UseShellExecute = true
                };
                // Process.Start can return null when no new process is started, hence the null
                // check before waiting.
                using (Process p = Process.Start(psi))
                {
                    // インストーラが終わるまで待つ
                    if (p != null) p.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Npcapインストーラ起動失敗", ex);
                MessageBox.Show(owner,
                    "Npcap インストーラの起動に失敗しました。\nhttps://npcap.com/ から手動でインストールしてください。",
                    "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // Probes again instead of trusting the installer's exit code, so a cancelled or failed
            // install yields false.
            return IsInstalled();
        }
    }
}
