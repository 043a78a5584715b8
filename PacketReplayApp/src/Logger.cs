/*
 * Appends timestamped, level-tagged lines to one fixed log file. Writes and deletes pass through a
 * single lock, so callers on different threads don't interleave lines. The static constructor
 * tries once to create the folder. If that step or any later write fails, the error is swallowed
 * and logging does nothing.
 */
using System;
using System.IO;

namespace PacketReplayApp
{
    /// <summary>
    /// アプリケーションログを記録するクラス
    /// </summary>
    public static class Logger
    {
        private static readonly string LogFilePath;
        private static readonly object lockObj = new object();

        static Logger()
        {
            // c:\temp\pra.log に固定出力（フルパス指定）
            LogFilePath = @"c:\temp\pra.log";
            try
            {
                string directory = Path.GetDirectoryName(LogFilePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
            }
            catch
            {
                // ディレクトリ作成に失敗しても続行
            }
        }

        public static void Info(string message)
        {
            WriteLog("INFO", message);
        }

        public static void Warning(string message)
        {
            WriteLog("WARN", message);
        }

        public static void Error(string message, Exception ex = null)
        {
            string logMessage = message;
            if (ex != null)
            {
                // Only the outer exception's type, message and stack trace are written on extra
                // lines; inner exceptions are not included.
                logMessage += $"\n例外: {ex.GetType().Name}\nメッセージ: {ex.Message}\nスタックトレース:\n{ex.StackTrace}";
            }
            WriteLog("ERROR", logMessage);
        }

        private static void WriteLog(string level, string message)
        {
            lock (lockObj)
            {
                try
                {
                    // Local time to the millisecond. Each call opens, appends and closes the file,
                    // so the line is on disk when the call returns.
                    string logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}";
                    File.AppendAllText(LogFilePath, logLine + Environment.NewLine);
                }
                catch
                {
                    // ログ書き込みに失敗しても処理を続行
                }
            }
        }

        /// <summary>
        /// Deletes the file rather than truncating it; the next write recreates it, because
        /// AppendAllText creates a missing file.
        /// </summary>
        public static void ClearLog()
        {
            lock (lockObj)
            {
                try
                {
                    if (File.Exists(LogFilePath))
                    {
                        File.Delete(LogFilePath);
                    }
                }
                catch
                {
                    // ログ削除に失敗しても処理を続行
                }
            }
        }
    }
}
