/*
 * Writes timestamped log lines to a per-day file under a data folder that an environment variable
 * can redirect, and also packs those logs into a diagnostic ZIP. Init must run once at startup: it
 * creates the folder, prunes old files and hooks the AppDomain, unobserved-task and WPF dispatcher
 * exception events so that crashes reach the log. Every write goes through Write, which rotates
 * the current file and appends to it under one shared lock. ExportDiagnostics reads the same
 * folder and adds a system summary and a settings copy with only some fields kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using Cfg730.Core.Backup;
using Cfg730.Core.Config;
using Cfg730.Core.Infra;
using Cfg730.Core.Settings;

namespace Cfg730.App.Services
{
    /// <summary>本地日志中心：%APPDATA%/CFG730/logs/，按日分文件、超 5MB 滚动、>14 天清理，同时接 UI/AppDomain 未观察异常。</summary>
    public static class AppLog
    {
        public static string Root
        {
            get
            {
                string data = Environment.GetEnvironmentVariable("CFG730_DATA_DIR");
                // A non-blank CFG730_DATA_DIR replaces the roaming AppData folder, and logs always
                // sit in its "logs" subfolder.
                string baseDir = string.IsNullOrWhiteSpace(data) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CFG730") : data;
                return Path.Combine(baseDir, "logs");
            }
        }

        /// <summary>
        /// The name is rebuilt from local time on each call, so logging past midnight starts a new
        /// file without any reset.
        /// </summary>
        public static string CurrentFile => Path.Combine(Root, DateTime.Now.ToString("yyyy-MM-dd") + ".log");

        private static readonly object Gate = new object();
        private static bool _initialized;

        public static void Init()
        {
            // The flag is set before any work, so a second call returns even if the first one
            // failed partway.
            if (_initialized) return;
            _initialized = true;
            try
            {
                Directory.CreateDirectory(Root);
                Prune();
            }
            catch { }
            // Directory or prune failures above are swallowed, and this line still runs because
            // Write makes the folder again and swallows its own errors.
            Info("启动 " + typeof(AppLog).Assembly.GetName().Version + " · " + Environment.OSVersion);
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                // ExceptionObject need not be an Exception, and then ex is null and only the
                // message line is written.
                var ex = e.ExceptionObject as Exception;
                Error("AppDomain 未处理异常", ex);
            };
            WatchUnobservedTasks();
            // The dispatcher hook is only added if a WPF Application exists when Init runs.
            if (System.Windows.Application.Current != null)
            {
                System.Windows.Application.Current.DispatcherUnhandledException += (s, e) =>
                {
                    Error("UI 未处理异常", e.Exception);
                    // Marking the exception handled keeps the UI running instead of letting the
                    // process end.
                    e.Handled = true;
                    try
                    {
                        System.Windows.MessageBox.Show("程序遇到未处理错误，已写入日志。\n\n请在「设置 → 诊断」导出日志包发给开发者。\n\n" + e.Exception.Message, "CFG730 错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }
                    catch { }
                };
            }
        }

        private static void WatchUnobservedTasks()
        {
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                Error("后台任务未观察异常", e.Exception);
                // SetObserved stops the runtime from treating the task error as unhandled after it
                // has been logged.
                e.SetObserved();
            };
        }

        public static void Info(string message) => Write("INFO", message, null);
        public static void Warn(string message) => Write("WARN", message, null);
        public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

        /// <summary>
        /// Every failure is swallowed, so logging can never throw into the caller or into the
        /// exception handlers above.
        /// </summary>
        public static void Write(string level, string message, Exception? ex)
        {
            try
            {
                Directory.CreateDirectory(Root);
                string file = CurrentFile;
                // Rotation runs under the same lock as the append, so two threads never rotate
                // the same file twice and delete the fresh ".1" backup.
                lock (Gate) RotateIfNeeded(file);
                // Lines look like "yyyy-MM-dd HH:mm:ss.fff [LEVEL] [T<managed thread id>]
                // message", and a null message becomes empty.
                string line = new StringBuilder().Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" [").Append(level).Append("] [T").Append(System.Threading.Thread.CurrentThread.ManagedThreadId).Append("] ").Append(message ?? "").ToString();
                lock (Gate)
                {
                    // UTF8Encoding(false) writes no byte-order mark, so appends never put a BOM in
                    // the middle of the file.
                    File.AppendAllText(file, line + Environment.NewLine, new UTF8Encoding(false));
                    // The exception's ToString output goes on the following lines, so a stack
                    // trace spans several lines after its message.
                    if (ex != null) File.AppendAllText(file, ex + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch { }
        }

        private static void RotateIfNeeded(string file)
        {
            try
            {
                if (!File.Exists(file)) return;
                var fi = new FileInfo(file);
                // The limit is 5 × 1024 × 1024 = 5,242,880 bytes, and a smaller or missing file is
                // left in place.
                if (fi.Length < 5 * 1024 * 1024) return;
                string prev = file + ".1";
                // Only one backup is kept: an older ".1" is deleted and the full file takes its
                // name, so the next append starts a new file.
                if (File.Exists(prev)) File.Delete(prev);
                File.Move(file, prev);
            }
            catch { }
        }

        private static void Prune()
        {
            try
            {
                // ToList takes a snapshot before deleting, and "*.log*" also matches rotated
                // ".log.1" files.
                foreach (var f in Directory.EnumerateFiles(Root, "*.log*").ToList())
                {
                    // Age is judged by last write time, so a file last touched more than 14 days
                    // ago is deleted.
                    if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-14)) File.Delete(f);
                }
            }
            catch { }
        }

        /// <summary>
        /// 打包诊断 zip：所有日志文件 + 系统/版本信息 + 设置摘要（脱敏）。
        /// </summary>
        public static string ExportDiagnostics(string destinationZip)
        {
            if (string.IsNullOrWhiteSpace(destinationZip)) throw new ArgumentException("诊断包路径为空");
            Directory.CreateDirectory(Path.GetDirectoryName(destinationZip)!);
            // Any existing file is removed first, so the CreateNew below does not fail on a
            // repeated export to the same path.
            if (File.Exists(destinationZip)) File.Delete(destinationZip);
            using (var fs = new FileStream(destinationZip, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                // Sorting by full path puts the dated files in date order, with each ".log.1"
                // right after its ".log".
                foreach (var f in Directory.EnumerateFiles(Root, "*.log*").OrderBy(f => f))
                {
                    var entry = zip.CreateEntry("logs/" + Path.GetFileName(f), CompressionLevel.Optimal);
                    using (var src = File.OpenRead(f))
                    using (var dst = entry.Open()) src.CopyTo(dst);
                }
                // 系统/版本：最有用的「当前机子状态」，失败也写一份，绝不抛
                AddText(zip, "system-info.txt", BuildSystemInfo());
                AddText(zip, "settings-redacted.json", BuildRedactedSettings());
                AddText(zip, "README.txt",
                    "CFG730 诊断包\r\n" +
                    "包含运行日志、系统/730 摘要、脱敏设置。\r\n" +
                    "不包含：密码、730 文件本体、选手库。\r\n" +
                    "把这个 ZIP 发给开发者即可定位报错。\r\n");
            }
            return destinationZip;
        }

        private static string BuildSystemInfo()
        {
            var sb = new StringBuilder();
            sb.AppendLine("CFG730 " + typeof(AppLog).Assembly.GetName().Version);
            sb.AppendLine("时间 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("OS " + Environment.OSVersion + " · 64bit=" + Environment.Is64BitOperatingSystem);
            sb.AppendLine("CLR " + Environment.Version + " · 64bitProcess=" + Environment.Is64BitProcess);
            sb.AppendLine("日志目录 " + Root);
            try
            {
                // Errors while reading the environment or settings go into the text instead of
                // being thrown, so the ZIP still gets this entry.
                var env = AppServices.Env;
                if (env == null) sb.AppendLine("环境：未初始化");
                else
                {
                    sb.AppendLine("Steam " + (env.SteamRoot ?? "未找到") + " · found=" + env.Found);
                    sb.AppendLine("730 " + (env.Path730 ?? "未生成") + " · files=" + env.FileCount730);
                    sb.AppendLine("账号 " + (env.ActiveAccount == null ? "未知" : env.ActiveAccount.AccountId) + " · CS2运行=" + env.Cs2Running);
                    sb.AppendLine("平台 " + AppServices.Platform.Name);
                }
                var s = SettingsStore.Current;
                sb.AppendLine("默认平台=" + s.DefaultPlatform);
            }
            catch (Exception ex) { sb.AppendLine("采集环境失败: " + ex.Message); }
            return sb.ToString();
        }

        private static string BuildRedactedSettings()
        {
            try
            {
                // Only the six fields copied below reach the ZIP, and every other AppSettings
                // field keeps its default value.
                var s = SettingsStore.Load();
                var redacted = new AppSettings
                {
                    SteamRootOverride = s.SteamRootOverride,
                    PreferredAccountId = s.PreferredAccountId,
                    DefaultPlatform = s.DefaultPlatform,
                    EnabledOptimizations = s.EnabledOptimizations,
                    OptimizationValues = s.OptimizationValues,
                    LastImportPath = s.LastImportPath,
                };
                return Json.Serialize(redacted);
            }
            catch (Exception ex) { return "读取设置失败：" + ex.Message; }
        }

        /// <summary>
        /// Disposing the writer flushes the text and closes the entry stream, which must happen
        /// before the next entry is made.
        /// </summary>
        private static void AddText(ZipArchive zip, string name, string text)
        {
            var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
            using (var sw = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
                sw.Write(text);
        }
    }
}
