/*
 * Builds backup ZIPs for config packs and diagnostics in a folder on the Desktop or in the user
 * profile, logging through AppLog and leaving the archive work to BackupExporter and
 * AppLog.ExportDiagnostics.
 */
using System;
using System.IO;
using Cfg730.Core.Backup;
using Cfg730.Core.Config;

namespace Cfg730.App.Services
{
    /// <summary>
    /// 备份（资产层）：
    ///   导出配置包 zip
    ///   诊断日志包
    /// </summary>
    public static class BackupService
    {
        /// <summary>
        /// The path is computed again on each access, so a Desktop that appears or disappears
        /// changes where later backups go.
        /// </summary>
        public static string DefaultBackupDir
        {
            get
            {
                // 优先桌面（客户一眼能找到），无桌面则回落到 ~/CFG730-Backups
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (!string.IsNullOrWhiteSpace(desktop) && Directory.Exists(desktop))
                    return Path.Combine(desktop, "CFG730-Backups");
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "CFG730-Backups");
            }
        }

        public static BackupResult ExportPack(PackManifest pack, string destinationZip)
        {
            AppLog.Info("导出配置包：" + pack.Id + " → " + destinationZip);
            // If the exporter throws, the completion line is not logged and the exception reaches
            // the caller.
            var r = BackupExporter.ExportPack(AppServices.Packs, pack, destinationZip);
            AppLog.Info("配置包导出完成：" + r.ZipPath + " · " + r.FileCount + " 文件 · SHA256 " + r.Sha256);
            return r;
        }

        public static string ExportDiagnostics()
        {
            // The timestamp is accurate to the second, so two exports in the same second overwrite
            // each other.
            var p = Path.Combine(DefaultBackupDir, "CFG730-diagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip");
            AppLog.Info("导出诊断包：" + p);
            return AppLog.ExportDiagnostics(p);
        }

        public static void OpenBackupFolder()
        {
            Directory.CreateDirectory(DefaultBackupDir);
            // The folder is created first so Explorer always has a folder to open.
            System.Diagnostics.Process.Start("explorer.exe", DefaultBackupDir);
        }
    }
}
