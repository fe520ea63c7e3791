/*
 * Builds a read-only snapshot of the machine: whether two known game platform clients are
 * installed or running, which protected files sit in the game's local cfg folder, and whether the
 * system looks virtualized or runs an Insider build. Scan creates both PlatformInstance objects
 * and lets the uninstall-registry probe and then the process probe fill them in. It then adds them
 * in a fixed order and runs the two registry probes that write straight onto the snapshot. Each
 * probe catches its own exceptions, so a failed probe leaves its fields at their defaults.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Cfg730.Core.Platform
{
    // 运行时探测平台客户端与虚拟化环境。全部只读；探测失败时静默为空，不影响主流程。
    public static class PlatformDetector
    {
        public static PlatformSnapshot Scan(string path730)
        {
            PlatformSnapshot snapshot = new PlatformSnapshot();

            PlatformInstance fivee = new PlatformInstance { Id = "fivee", Name = "5E 对战平台" };
            PlatformInstance perfectworld = new PlatformInstance { Id = "perfectworld", Name = "完美世界竞技平台" };

            // Both probes write to the same instance, so the process probe can set Installed even
            // when no uninstall entry matched.
            ScanUninstall(fivee, new[] { "5E对战平台", "5E 对战平台", "5EClient" });
            ScanUninstall(perfectworld, new[] { "完美世界竞技平台", "Perfect World Arena" });

            ScanProcesses(fivee, new[] { "5eclient", "5ebox" });
            ScanProcesses(perfectworld, new[] { "完美世界竞技平台", "pvpclient", "wmpvpclient", "pwclient" });

            // Both instances are added whether or not anything was found, and this order decides
            // which one PlatformSnapshot.Running and Installed return when both match.
            snapshot.Platforms.Add(fivee);
            snapshot.Platforms.Add(perfectworld);

            if (!string.IsNullOrWhiteSpace(path730))
            {
                string cfgDir = Path.Combine(path730, "local", "cfg");
                if (Directory.Exists(cfgDir))
                {
                    // Only files directly inside local/cfg are listed, since GetFiles is not
                    // recursive, and names are stored as found, not lowercased.
                    foreach (string name in Directory.GetFiles(cfgDir).Select(Path.GetFileName))
                    {
                        if (IsProtected(name)) snapshot.ProtectedFilesPresent.Add(name);
                    }
                }
            }

            DetectVirtualization(snapshot);
            DetectInsider(snapshot);

            return snapshot;
        }

        // 需要保护、不被覆盖的 730/local/cfg 文件。
        public static bool IsProtected(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return false;
            // Lowercasing once makes every check below ignore case, so an upper-case name with one
            // of these prefixes still matches.
            string name = fileName.ToLowerInvariant();

            // 5E：经济配置与 GSI。
            if (name.StartsWith("5e_", StringComparison.Ordinal)) return true;
            if (name.StartsWith("gamestate_integration_5e", StringComparison.Ordinal)) return true;

            // 完美世界平台文件。
            if (name == "config.pro.pwa" || name == "pwa_democonfig.cfg" || name == "trustedlaunch.cfg") return true;

            // Steam 自带与账号 UI 状态。
            if (name == "cs2_machine_convars.vcfg" || name.EndsWith(".vcfg_lastclouded")) return true;
            if (name == "socache.dt" || name == "voice_ban.dt" || name == "remotecache.vdf") return true;

            // autoexec.cfg is protected here although IsPlatformFile does not count it, so it is
            // kept but not reported as a platform file.
            if (name == "autoexec.cfg") return true;
            return false;
        }

        /// <summary>
        /// Returns true for the platform-owned names that IsProtected also protects, without the
        /// client state files and autoexec.cfg; null is treated as an empty name and returns false.
        /// </summary>
        public static bool IsPlatformFile(string fileName)
        {
            string name = (fileName ?? "").ToLowerInvariant();
            return name.StartsWith("5e_", StringComparison.Ordinal)
                   || name.StartsWith("gamestate_integration_5e", StringComparison.Ordinal)
                   || name == "config.pro.pwa"
                   || name == "pwa_democonfig.cfg"
                   || name == "trustedlaunch.cfg";
        }

        /// <summary>
        /// Searches the 64-bit and the 32-bit uninstall registry views for entries whose
        /// DisplayName contains any of the given names, ignoring case.
        /// </summary>
        private static void ScanUninstall(PlatformInstance instance, string[] names)
        {
            string[] roots =
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            foreach (string root in roots)
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(root))
                    {
                        if (key == null) continue;
                        foreach (string sub in key.GetSubKeyNames())
                        {
                            using (RegistryKey child = key.OpenSubKey(sub))
                            {
                                if (child == null) continue;
                                string display = child.GetValue("DisplayName") as string;
                                if (string.IsNullOrWhiteSpace(display)) continue;
                                // A match sets Installed even when no usable icon path follows;
                                // later matches in either view run the same steps, so the last
                                // entry with an existing executable sets InstallPath.
                                if (!names.Any(n => display.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)) continue;

                                instance.Installed = true;
                                string icon = child.GetValue("DisplayIcon") as string;
                                if (!string.IsNullOrWhiteSpace(icon))
                                {
                                    // The icon value may be quoted and may carry an icon index
                                    // after a comma; for example a.exe,0 becomes a.exe, and only
                                    // an executable that exists on disk sets InstallPath and adds
                                    // evidence.
                                    string exe = icon.Trim().Trim('"');
                                    int comma = exe.IndexOf(',');
                                    if (comma >= 0) exe = exe.Substring(0, comma);
                                    if (File.Exists(exe))
                                    {
                                        instance.InstallPath = Path.GetDirectoryName(exe);
                                        instance.Evidence.Add("注册表卸载项：" + display);
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // 注册表不可读时跳过该视角。
                }
            }
        }

        /// <summary>
        /// Marks the instance running and installed when any process name equals or contains one of
        /// the given names, ignoring case; each matching process adds its own evidence line.
        /// </summary>
        private static void ScanProcesses(PlatformInstance instance, string[] names)
        {
            try
            {
                Process[] procs = Process.GetProcesses();
                foreach (Process process in procs)
                {
                    try
                    {
                        string name = process.ProcessName ?? "";
                        if (!names.Any(n => name.Equals(n, StringComparison.OrdinalIgnoreCase)
                                            || name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            continue;
                        }
                        instance.Running = true;
                        instance.Installed = true;
                        instance.Evidence.Add("运行中：" + name + ".exe");
                    }
                    catch
                    {
                        // 单个进程无权限读取是常态。
                    }
                    finally
                    {
                        // Every process object from GetProcesses is disposed here, matched or not,
                        // and also when reading its name threw.
                        process.Dispose();
                    }
                }
            }
            catch
            {
                // 进程枚举失败时保持空结果。
            }
        }

        /// <summary>
        /// Checks the BIOS manufacturer and product strings for known hypervisor names first; a hit
        /// sets LooksLikeVirtualMachine and returns, so the services check below runs only when no
        /// name matched.
        /// </summary>
        private static void DetectVirtualization(PlatformSnapshot snapshot)
        {
            try
            {
                using (RegistryKey bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
                {
                    string vendor = bios == null ? null : bios.GetValue("SystemManufacturer") as string;
                    string product = bios == null ? null : bios.GetValue("SystemProductName") as string;
                    // A missing value concatenates as empty, so with no BIOS key joined is an
                    // empty string and no name can match.
                    string joined = (vendor + " " + product).Trim();
                    string[] hits = { "VMware", "VirtualBox", "KVM", "QEMU", "Virtual Machine", "Parallels", "Xen" };
                    string hit = hits.FirstOrDefault(t => joined.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (hit != null)
                    {
                        snapshot.LooksLikeVirtualMachine = true;
                        snapshot.VirtualizationDetail = joined;
                        return;
                    }
                }

                // Hyper-V 组件：作为“虚拟化风险”提示但不影响其他结论。
                using (RegistryKey services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
                {
                    // This branch only fills VirtualizationDetail and leaves
                    // LooksLikeVirtualMachine false, so callers can tell the two outcomes apart by
                    // the flag.
                    if (services != null && services.GetSubKeyNames().Any(n =>
                        n.Equals("vmbus", StringComparison.OrdinalIgnoreCase)
                        || n.Equals("vmcompute", StringComparison.OrdinalIgnoreCase)))
                    {
                        snapshot.VirtualizationDetail = "检测到 Hyper-V 组件（vmbus/vmcompute）";
                    }
                }
            }
            catch
            {
                // 读不到就当作没检测到，但别因为一个字段崩掉整条体检链。
            }
        }

        /// <summary>
        /// Sets WindowsInsider only when the joined branch and ring text contains one of the
        /// channel words, ignoring case; a missing key or blank values leave the snapshot
        /// unchanged.
        /// </summary>
        private static void DetectInsider(PlatformSnapshot snapshot)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\WindowsSelfHost\Applicability"))
                {
                    if (key == null) return;
                    string branch = key.GetValue("BranchName") as string;
                    string ring = key.GetValue("Ring") as string;
                    string joined = (branch + " " + ring).Trim();
                    if (string.IsNullOrWhiteSpace(joined)) return;
                    string[] hits = { "Dev", "Beta", "Canary", "Experimental" };
                    if (hits.Any(t => joined.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        snapshot.WindowsInsider = true;
                        snapshot.InsiderDetail = joined;
                    }
                }
            }
            catch
            {
                // 读不到就当作没检测到。
            }
        }
    }
}
