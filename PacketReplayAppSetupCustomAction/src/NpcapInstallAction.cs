/*
 * Runs as an Installer custom action that, during Install, checks whether Npcap or WinPcap is
 * already present and, if neither is found, finds a bundled Npcap installer next to this assembly
 * and runs it silently. Detection tries two HKLM registry keys and then an Npcap folder under the
 * system directory, stopping at the first hit. Any failure aborts setup with an InstallException.
 * Each step appends a timestamped line to a log file in the temp folder, and logging errors are
 * swallowed so they cannot stop the install.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace PacketReplayApp.SetupCustomActions
{
    /// <summary>
    /// Npcap インストールカスタムアクション
    /// MSI/Setup.exeのインストール時にNpcapの有無を確認し、未インストールの場合はインストールを実行します。
    /// </summary>
    [RunInstaller(true)]
    public class NpcapInstallAction : Installer
    {
        public override void Install(IDictionary stateSaver)
        {
            // The base Installer processing runs before any Npcap work, so an exception thrown
            // later fails the install after that processing.
            base.Install(stateSaver);

            try
            {
                LogMessage("Npcapインストール確認を開始します...");

                if (IsNpcapInstalled())
                {
                    LogMessage("Npcap/WinPcapは既にインストールされています。スキップします。");
                    // A detected WinPcap also satisfies the check, so Npcap is not installed on
                    // top of it.
                    return;
                }

                LogMessage("Npcapが見つかりません。インストールを開始します...");

                // インストーラーファイルを探す（同梱ファイル）
                string installerPath = FindNpcapInstaller();

                // A missing installer is treated as fatal, so setup stops instead of finishing
                // without capture support.
                if (string.IsNullOrEmpty(installerPath))
                {
                    throw new InstallException(
                        "Npcapインストーラーが見つかりません。\n" +
                        "手動でNpcapをインストールしてください。\n" +
                        "ダウンロード先: https://npcap.com/");
                }

                RunNpcapInstaller(installerPath);
                LogMessage("Npcapのインストールが完了しました。");
            }
            catch (InstallException)
            {
                // Rethrowing unchanged keeps the specific messages raised here and in
                // RunNpcapInstaller from being wrapped a second time by the general handler below.
                throw; // InstallExceptionはそのまま再スロー
            }
            catch (Exception ex)
            {
                LogMessage($"Npcapインストールエラー: {ex.Message}");
                // Any other error, such as a file or process-start failure, is logged and
                // converted to InstallException. The original is kept as the inner exception.
                throw new InstallException($"Npcapのインストールに失敗しました: {ex.Message}", ex);
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            // Npcapは他のアプリケーションでも使われる可能性があるため、アンインストールは実行しない
            LogMessage("アンインストール完了。Npcapは保持されます。");
        }

        /// <summary>
        /// Npcap または WinPcap が既にインストールされているか確認
        /// </summary>
        private bool IsNpcapInstalled()
        {
            // Npcapのサービスをレジストリで確認
            if (RegKeyExists(@"SYSTEM\CurrentControlSet\Services\npcap"))
            {
                LogMessage("Npcapサービスを検出しました。");
                return true;
            }

            // WinPcapのレジストリ確認
            if (RegKeyExists(@"SOFTWARE\WinPcap"))
            {
                LogMessage("WinPcapを検出しました。");
                return true;
            }

            // System32内のNpcapフォルダ確認
            string npcapDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                "Npcap");
            if (Directory.Exists(npcapDir))
            {
                LogMessage($"Npcapフォルダを検出しました: {npcapDir}");
                return true;
            }

            return false;
        }

        /// <summary>
        /// レジストリキーの存在確認
        /// </summary>
        private bool RegKeyExists(string keyPath)
        {
            try
            {
                // OpenSubKey opens the key read-only and returns null when it does not exist. The
                // using block disposes the handle when it is found.
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath))
                {
                    return key != null;
                }
            }
            catch
            {
                // Errors such as denied access are reported as "not present", so detection falls
                // through to the next probe and may end in an install attempt.
                return false;
            }
        }

        /// <summary>
        /// 同梱のNpcapインストーラーを探して返します
        /// </summary>
        private string FindNpcapInstaller()
        {
            // アセンブリと同じフォルダを確認
            string assemblyDir = Path.GetDirectoryName(
                Assembly.GetExecutingAssembly().Location);

            // Fixed names are tried in order, first beside the assembly and then in its
            // Prerequisites subfolder. The first file that exists is used.
            var candidates = new[]
            {
                Path.Combine(assemblyDir, "npcap-installer.exe"),
                Path.Combine(assemblyDir, "Prerequisites", "npcap-installer.exe"),
            };

            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    LogMessage($"Npcapインストーラー発見: {candidate}");
                    return candidate;
                }
            }

            // アセンブリのフォルダで npcap-*.exe を探す
            try
            {
                // As a fallback, any name matching the wildcard is accepted, for example
                // npcap-setup.exe. When several match, the first entry GetFiles returns is used,
                // and that order is not guaranteed.
                var files = Directory.GetFiles(assemblyDir, "npcap-*.exe");
                if (files.Length > 0)
                {
                    LogMessage($"Npcapインストーラー発見: {files[0]}");
                    return files[0];
                }
            }
            catch { }

            // A null result makes Install throw its "installer not found" exception.
            return null;
        }

        /// <summary>
        /// Npcapインストーラーをサイレントモードで実行
        /// Npcap のサイレントインストールオプション:
        ///   /S          - サイレントインストール
        ///   /winpcap_mode=yes - WinPcap互換モード
        ///   /loopback_support=no - ループバックキャプチャサポートなし
        ///   /admin_only=no - 管理者以外のユーザーにもアクセスを許可
        /// </summary>
        private void RunNpcapInstaller(string installerPath)
        {
            // With UseShellExecute false the executable is started directly rather than through
            // the shell, and CreateNoWindow suppresses a console window.
            var psi = new ProcessStartInfo
            {
                FileName = installerPath,
                // サイレントモードでインストール (管理者権限は親プロセスから継承)
                Arguments = "/S /winpcap_mode=yes /loopback_support=no /admin_only=no",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = false
            };

            LogMessage($"Npcapインストーラー実行: {installerPath}");
            LogMessage($"引数: {psi.Arguments}");

            using (var process = Process.Start(psi))
            {
                if (process == null)
                {
                    throw new InstallException("Npcapインストーラーの起動に失敗しました。");
                }

                // 最大5分待機
                if (!process.WaitForExit(300000))
                {
                    // 300000 ms is 5 minutes. The process is killed before throwing, so it does
                    // not keep running after setup has failed.
                    process.Kill();
                    throw new InstallException("Npcapインストーラーがタイムアウトしました（5分）。");
                }

                // Any nonzero exit code fails the install, and the code is included in the
                // message.
                if (process.ExitCode != 0)
                {
                    throw new InstallException(
                        $"Npcapインストーラーがエラーコード {process.ExitCode} で終了しました。");
                }
            }

            LogMessage("Npcapインストーラーが正常終了しました。");
        }

        /// <summary>
        /// ログをファイルに出力します
        /// </summary>
        private void LogMessage(string message)
        {
            try
            {
                string logPath = Path.Combine(Path.GetTempPath(), "PacketReplayApp_Setup.log");
                string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
                // AppendAllText creates the file if it is missing, so lines from successive runs
                // accumulate in the same log.
                File.AppendAllText(logPath, line + Environment.NewLine);
            }
            catch { }
        }
    }
}
