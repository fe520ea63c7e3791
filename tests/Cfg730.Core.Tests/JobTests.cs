/*
 * Runs each Core job end to end against throwaway Steam layouts built by TestSteam. The jobs
 * covered are discovery, pack creation and validation, import, deploy with rollback and restore,
 * preflight, export, parsing, and derived packs from pro players or optimisation plans. Most tests
 * first build a pack from a fresh Steam root through MyPack, stored under the test's PackRoot,
 * then hand that pack to the service under test. Every test owns its own TestSteam folder, and
 * Dispose deletes it, so no files carry over between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Cfg730.Core.Backup;
using Cfg730.Core.Config;
using Cfg730.Core.Deploy;
using Cfg730.Core.Env;
using Cfg730.Core.Import;
using Cfg730.Core.Optimize;
using Cfg730.Core.Platform;
using Cfg730.Core.Pro;
using Xunit;

namespace Cfg730.Core.Tests
{
    /// <summary>One test per job, calling Core the way the App's pages and dialogs do.</summary>
    public class JobTests : IDisposable
    {
        private readonly TestSteam _t = new TestSteam();

        public void Dispose() { _t.Dispose(); }

        /// <summary>
        /// Each call builds a fresh PackStore over the test's own pack root.
        /// </summary>
        private PackStore Store() { return new PackStore(_t.PackRoot); }

        /// <summary>
        /// Builds a separate Steam root named "source" with the given sensitivity and turns its 730
        /// folder into a pack. Deploy and restore tests pass a distinct sensitivity so they can
        /// tell the pack's values from the target's.
        /// </summary>
        private PackManifest MyPack(PackStore store, string sensitivity = "1.5")
        {
            string root = _t.MakeSteamRoot("source", "Owner", sensitivity);
            return store.CreateFrom730(TestSteam.Path730(root), "我的 730", TestSteam.AccountId, "Owner", "730");
        }

        [Fact]
        public void Discover_FindsAccountPersonaAnd730_AndRejectsOverrideWithoutSteamExe()
        {
            string root = _t.MakeSteamRoot();
            // The extra file brings the count to four, so FileCount730 must count every file under
            // 730, not only the three config files.
            File.WriteAllText(Path.Combine(TestSteam.Path730(root), "local", "cfg", "extra.cfg"), "x");

            EnvironmentSnapshot env = SteamLocator.Discover(root);

            Assert.True(env.Found);
            SteamAccount acc = Assert.Single(env.Accounts);
            Assert.Equal(TestSteam.AccountId, acc.AccountId);
            Assert.Equal("Tester", acc.PersonaName);
            Assert.Same(acc, env.ActiveAccount);
            Assert.True(env.Has730);
            Assert.Equal(4, env.FileCount730);

            // This folder has steamapps but no steam.exe, so Discover is expected to reject it as
            // a manually given Steam directory and set Found to false.
            string bad = Path.Combine(_t.Dir, "not-steam");
            Directory.CreateDirectory(Path.Combine(bad, "steamapps"));
            EnvironmentSnapshot none = SteamLocator.Discover(bad);
            Assert.False(none.Found);
            Assert.Contains("手动指定的 Steam 目录无效", none.Error);
        }

        [Fact]
        public void CreateFrom730_CopiesParsesAndBecomesDefault_ThenDetectsTampering()
        {
            PackStore store = Store();
            PackManifest pack = MyPack(store);
            store.SetDefault(pack.Id);

            Assert.Equal(pack.Id, store.Default().Id);
            // Three files are the convars, keys and video files written by Make730. BindCount 2
            // comes from SPACE and MOUSE1.
            Assert.Equal(3, pack.FileCount);
            Assert.Equal(1.5, pack.Params.Sensitivity);
            Assert.Equal(2, pack.Params.BindCount);
            string error;
            Assert.True(store.Validate(store.Load(pack.Id), out error), error);

            // Appending one newline changes the file's bytes, so its SHA-256 no longer matches the
            // manifest and Validate must fail with the hash-mismatch message.
            File.AppendAllText(store.GetFilePath(pack, pack.Files[0]), "\n");
            Assert.False(store.Validate(pack, out error));
            Assert.Contains("哈希不一致", error);
        }

        [Fact]
        public void Import_NormalizesZipFoldersAndSteamRoot_AndRefusesUnsafeInput()
        {
            PackStore store = Store();
            PackManifest pack = MyPack(store);
            // The exporter's own zip is the import source, so the zip path is tested on real
            // exporter output.
            string zip = BackupExporter.ExportPack(store, pack, Path.Combine(_t.Dir, "out", "carry.zip")).ZipPath;

            ImportResult fromZip = PackImporter.Normalize(zip);
            Assert.True(fromZip.Success, fromZip.Error);
            ImportCandidate candidate = Assert.Single(fromZip.Candidates);
            Assert.Equal("zip", candidate.Kind);
            PackManifest imported = store.CreateFrom730(candidate.Path730, "导入", null, null, "import");
            // Matching per-file hashes in the same order shows the export and import round trip
            // keeps every byte.
            Assert.Equal(pack.Files.Select(f => f.Sha256), imported.Files.Select(f => f.Sha256));
            // The candidate owns an extracted temporary directory that exists until Cleanup is
            // called.
            Assert.True(Directory.Exists(candidate.TempDir));
            candidate.Cleanup();
            Assert.False(Directory.Exists(candidate.TempDir));

            string root = _t.MakeSteamRoot("other");
            // A cfg folder and an account folder must both normalise to the same 730 folder. A
            // whole Steam root instead yields one "steam" candidate per account.
            ImportResult fromCfg = PackImporter.Normalize(Path.Combine(TestSteam.Path730(root), "local", "cfg"));
            Assert.Equal(TestSteam.Path730(root), Assert.Single(fromCfg.Candidates).Path730);
            ImportResult fromAccount = PackImporter.Normalize(Path.Combine(root, "userdata", TestSteam.AccountId));
            Assert.Equal(TestSteam.Path730(root), Assert.Single(fromAccount.Candidates).Path730);
            ImportResult fromRoot = PackImporter.Normalize(root);
            ImportCandidate account = Assert.Single(fromRoot.Candidates);
            Assert.Equal("steam", account.Kind);
            Assert.Equal(TestSteam.AccountId, account.AccountId);

            // A zip entry whose name climbs out of the extraction folder with ../ must fail the
            // whole import with the traversal message.
            string evil = Path.Combine(_t.Dir, "evil.zip");
            using (ZipArchive archive = ZipFile.Open(evil, ZipArchiveMode.Create))
            using (StreamWriter w = new StreamWriter(archive.CreateEntry("730/../../escape.txt").Open()))
                w.Write("x");
            ImportResult traversal = PackImporter.Normalize(evil);
            Assert.False(traversal.Success);
            Assert.Contains("目录穿越", traversal.Error);

            // A plain text file is neither a zip nor a folder, so Normalize reports failure.
            string plain = Path.Combine(_t.Dir, "notes.txt");
            File.WriteAllText(plain, "x");
            Assert.False(PackImporter.Normalize(plain).Success);
        }

        [Fact]
        public void Deploy_WritesPackKeepsHardwareIds_RollsBackOnFailure_AndRefusesUninitialisedTarget()
        {
            PackStore store = Store();
            PackManifest pack = MyPack(store, "2.25");
            // The target has sensitivity 1 and its own vendor and device ids, different from the
            // pack's, so the test can see which values were written and which were kept.
            string target = TestSteam.Make730(Path.Combine(_t.Dir, "cafe", "userdata", "7", "730"), "1", "1002", "29599");
            string convars = Path.Combine(target, "local", "cfg", "cs2_user_convars_0_slot0.vcfg");
            byte[] original = File.ReadAllBytes(convars);

            // The third argument is a hook taking a relative path. Throwing for the keys file
            // makes the deploy fail partway, and rollback must then return the convars file to its
            // original bytes.
            DeploymentService failing = new DeploymentService(store, _t.CheckpointRoot, rel => { if (rel.Contains("keys")) throw new IOException("boom"); });
            DeployResult failed = failing.Deploy(pack, target);
            Assert.False(failed.Success);
            Assert.True(failed.RolledBack, failed.Error);
            Assert.Equal(original, File.ReadAllBytes(convars));

            DeployResult result = new DeploymentService(store, _t.CheckpointRoot).Deploy(pack, target);
            Assert.True(result.Success, result.Error);
            Assert.True(File.Exists(result.RecordPath));
            // After reparsing, sensitivity comes from the pack, while VendorId and DeviceId keep
            // the target's values rather than the pack's 4318 and 9860.
            ParamSet written = Cs2ConfigParser.Parse730(target);
            Assert.Equal(2.25, written.Sensitivity);
            Assert.Equal("1002", written.Video.VendorId);
            Assert.Equal("29599", written.Video.DeviceId);

            // An older manifest whose video role differs in case still keeps the target's ids.
            pack.FormatVersion = 1;
            pack.Files.Single(f => f.Role == "video").Role = "Video";
            string second = TestSteam.Make730(Path.Combine(_t.Dir, "cafe2", "userdata", "7", "730"), "1", "10DE", "2684");
            // A second, untouched target keeps this result independent of the earlier deploy.
            DeployResult mixedCase = new DeploymentService(store, _t.CheckpointRoot).Deploy(pack, second);
            Assert.True(mixedCase.Success, mixedCase.Error);
            Assert.Equal("10DE", Cs2ConfigParser.Parse730(second).Video.VendorId);

            // An empty 730 folder has no config files yet, so Deploy must refuse it with the
            // not-yet-generated message.
            string empty = Path.Combine(_t.Dir, "blank", "730");
            Directory.CreateDirectory(empty);
            DeployResult refused = new DeploymentService(store, _t.CheckpointRoot).Deploy(pack, empty);
            Assert.False(refused.Success);
            Assert.Contains("尚未生成", refused.Error);
        }

        [Fact]
        public void Restore_BringsBackOriginalBytes_AndRefusesASecondRestore()
        {
            PackStore store = Store();
            PackManifest pack = MyPack(store, "3");
            string target = TestSteam.Make730(Path.Combine(_t.Dir, "cafe", "730"), "1", "1002", "29599");
            // Every file's bytes are captured before deploying, keyed by full path, so the restore
            // can be checked byte for byte.
            string[] files = Directory.GetFiles(target, "*", SearchOption.AllDirectories);
            Dictionary<string, byte[]> before = files.ToDictionary(f => f, File.ReadAllBytes);
            DeploymentService deployments = new DeploymentService(store, _t.CheckpointRoot);
            DeployResult deployed = deployments.Deploy(pack, target);
            Assert.True(deployed.Success, deployed.Error);

            // History is expected to list the newest record first, so the first entry is this
            // deploy's checkpoint.
            DeployRecord last = deployments.History(5).First();
            Assert.Equal(deployed.CheckpointId, last.Id);
            RestoreResult restored = deployments.Restore(last.Id, target);

            Assert.True(restored.Success, restored.Error);
            foreach (string f in files) Assert.Equal(before[f], File.ReadAllBytes(f));
            // A successful restore stamps RestoredAt on the record.
            Assert.NotNull(deployments.History(5).First().RestoredAt);
            // A second restore of the same checkpoint must be refused with the expected message.
            RestoreResult again = deployments.Restore(last.Id, target);
            Assert.False(again.Success);
            Assert.Contains("又被修改", again.Error);
        }

        [Fact]
        public void Preflight_PassesReadyTarget_FailsInsecureLaunchOption_AndNeedsAPack()
        {
            PackStore store = Store();
            PackManifest pack = MyPack(store);
            string root = _t.MakeSteamRoot();
            // A 5e_economy.cfg file should show up in the platform_files item without stopping
            // deployment.
            File.WriteAllText(Path.Combine(TestSteam.Path730(root), "local", "cfg", "5e_economy.cfg"), "x");
            EnvironmentSnapshot env = SteamLocator.Discover(root);

            PreflightReport ready = PreflightService.Run(env, store, pack, PlatformProfiles.Official);
            // The assertion message lists each failing item's id and detail, so a failed run shows
            // the cause.
            Assert.True(ready.CanDeploy, string.Join("\n", ready.Items.Where(i => i.IsFail).Select(i => i.Id + " " + i.Detail)));
            Assert.Contains(ready.Items, i => i.Id == "platform_files" && i.Detail.Contains("5e_economy.cfg"));

            // The env snapshot was taken before this write and is reused, so the launch options
            // must be read when Run executes. The -insecure flag must then fail the launch item,
            // whose detail starts with the raw options.
            TestSteam.Write(Path.Combine(root, "userdata", TestSteam.AccountId, "config", "localconfig.vdf"),
                "\"UserLocalConfigStore\"\n{\n\t\"Software\"\n\t{\n\t\t\"Valve\"\n\t\t{\n\t\t\t\"Steam\"\n\t\t\t{\n\t\t\t\t\"apps\"\n\t\t\t\t{\n\t\t\t\t\t\"730\"\n\t\t\t\t\t{\n\t\t\t\t\t\t\"LaunchOptions\"\t\t\"-novid -insecure\"\n\t\t\t\t\t}\n\t\t\t\t}\n\t\t\t}\n\t\t}\n\t}\n}\n");
            PreflightReport insecure = PreflightService.Run(env, store, pack, PlatformProfiles.Official);
            Assert.False(insecure.CanDeploy);
            Assert.Contains(insecure.Items, i => i.Id == "launch" && i.IsFail && i.Detail.StartsWith("-novid -insecure"));

            // With no pack, preflight must not allow deployment.
            PreflightReport noPack = PreflightService.Run(env, store, null, PlatformProfiles.Official);
            Assert.False(noPack.CanDeploy);
        }

        [Fact]
        public void Export_CarryZipHasManifest_Full730Packs_AndDestinationInsideSourceIsRefused()
        {
            PackStore store = Store();
            PackManifest pack = MyPack(store);
            // The destination has no .zip extension, and the exporter is expected to add it.
            BackupResult carry = BackupExporter.ExportPack(store, pack, Path.Combine(_t.Dir, "out", "carry"));
            Assert.EndsWith("carry.zip", carry.ZipPath);
            using (ZipArchive zip = ZipFile.OpenRead(carry.ZipPath))
            {
                List<string> names = zip.Entries.Select(e => e.FullName).ToList();
                // Entries sit under a 730/ prefix with forward slashes, next to
                // backup-manifest.json at the archive root.
                Assert.Contains("730/local/cfg/cs2_user_convars_0_slot0.vcfg", names);
                Assert.Contains("backup-manifest.json", names);
            }

            // This is the 730 folder of the "source" root that MyPack created; one extra file
            // makes four in the full export.
            string source = TestSteam.Path730(Path.Combine(_t.Dir, "source"));
            TestSteam.Write(Path.Combine(source, "local", "cfg", "5e_economy.cfg"), "x");
            BackupResult full = BackupExporter.Export730(source, Path.Combine(_t.Dir, "out", "full.zip"), "整包", "Owner");
            Assert.Equal(4, full.FileCount);
            Assert.Equal("full730", full.Kind);

            // Writing the zip inside the folder being exported must throw rather than produce an
            // archive.
            Assert.Throws<InvalidOperationException>(() => BackupExporter.Export730(source, Path.Combine(source, "inside.zip"), "整包", null));
        }

        [Fact]
        public void Parse730_ReadsConvarsSlotsRemoteKeysAndVideo_AndCatalogDescribesThem()
        {
            // Sensitivity 0.9 plus a second key file for slot 1 gives two bind slots.
            string full = TestSteam.Make730(Path.Combine(_t.Dir, "a", "730"), "0.9", "4318", "9860");
            TestSteam.Write(Path.Combine(full, "local", "cfg", "cs2_user_keys_0_slot1.vcfg"),
                "\"config\"\n{\n\t\"bindings\"\n\t{\n\t\t\"F\"\t\t\"+lookatweapon\"\n\t}\n}\n");
            ParamSet p = Cs2ConfigParser.Parse730(full);
            Assert.Equal(0.9, p.Sensitivity);
            Assert.Equal("cs2_user_convars_0_slot0.vcfg", p.ConvarSource);
            // Slots come from the _slot0 and _slot1 file names and are listed in ascending order.
            Assert.Equal(new[] { 0, 1 }, p.BindsBySlot.Select(s => s.Slot));
            // Key names are lower-cased: F in the slot 1 file becomes "f".
            Assert.Contains(p.Binds, b => b.Key == "f" && b.Slot == 1);
            Assert.Equal("1", p.VideoRaw["setting.mat_vsync"]);
            Assert.Equal("4318", p.Video.VendorId);

            string remoteOnly = Path.Combine(_t.Dir, "b", "730");
            // This folder has only remote/cs2_user_keys.vcfg. Its binds count as slot 0, and with
            // no convars file ConvarSource stays null.
            TestSteam.Write(Path.Combine(remoteOnly, "remote", "cs2_user_keys.vcfg"),
                "\"config\"\n{\n\t\"bindings\"\n\t{\n\t\t\"SPACE\"\t\t\"+jump\"\n\t}\n}\n");
            ParamSet r = Cs2ConfigParser.Parse730(remoteOnly);
            Assert.Equal(0, Assert.Single(r.Binds).Slot);
            Assert.Null(r.ConvarSource);

            // Catalog lookups ignore case, as "Sensitivity" and "VendorID" show. An unknown convar
            // falls back to its own name as its title, in the catch-all category.
            Assert.Equal("鼠标灵敏度", ParamCatalog.ForConvar("Sensitivity").Title);
            ParamInfo unknown = ParamCatalog.ForConvar("cl_made_up");
            Assert.Equal("cl_made_up", unknown.Title);
            Assert.Equal("其他", unknown.Category);
            Assert.Equal("显卡厂商 ID", ParamCatalog.ForVideo("VendorID").Title);
            // A binding is split on semicolons and matched without regard to case, and -attack
            // adds nothing to the title. Text with no known command gets the custom console
            // command title.
            Assert.Equal("跳跃 + 武器槽 1", ParamCatalog.DescribeBinding("+JUMP; -attack; slot1").Title);
            Assert.Equal("自定义控制台命令", ParamCatalog.DescribeBinding("echo hi").Title);
        }

        [Fact]
        public void ProPack_WritesProValuesIntoDerivedPack_AndKeepsBaseValid()
        {
            PackStore store = Store();
            PackManifest basePack = MyPack(store);
            // These pro values differ from the base pack's sensitivity of 1.5. BuildChanges(true)
            // turns them into convar and video changes.
            ProPlayer pro = new ProPlayer { Nickname = "Pro", Sensitivity = 2, CrosshairStyle = 4, CrosshairGap = -2, ResolutionWidth = 1280, ResolutionHeight = 960, Aspect = "4:3" };
            ProChangeSet changes = pro.BuildChanges(true);

            PackManifest derived = store.CreateDerived(basePack, "Pro 模板", "pro", "选手模板", changes.Convars, changes.Video);

            Assert.Equal(basePack.Id, derived.ParentId);
            Assert.Equal(2, derived.Params.Sensitivity);
            Assert.Equal(-2, derived.Params.Crosshair.Gap);
            Assert.Equal(1280, derived.Params.Video.Width);
            // The aspect text "4:3" is expected to parse as 0 in the derived video params.
            Assert.Equal(0, derived.Params.Video.Aspect);
            Assert.Equal("2", pro.GetConvarValue("sensitivity"));
            Assert.Equal("960", pro.GetVideoValue("setting.defaultresheight"));
            string error;
            Assert.True(store.Validate(derived, out error), error);
            Assert.True(store.Validate(basePack, out error), error);
            // Reparsing the base pack's files folder still gives 1.5, so writing the derived pack
            // left the base untouched.
            Assert.Equal(1.5, Cs2ConfigParser.Parse730(Path.Combine(store.GetPackDir(basePack), "files")).Sensitivity);
        }

        [Fact]
        public void Optimisation_MergesInCatalogOrder_SkipsInvalidValues_KeepsManualItemsOut()
        {
            // The ids are passed out of catalog order. 1200 is an out-of-range fps_max, and 0.3500
            // has trailing zeros.
            OptimizationPlan plan = OptimizationEngine.Build(
                new[] { "nvidia_shader_cache", "readable_radar", "fps_cap", "static_crosshair" },
                new Dictionary<string, string> { { "fps_max", "1200" }, { "radar_scale", "0.3500" } });

            // Items come back in catalog order, not input order.
            Assert.Equal(new[] { "static_crosshair", "readable_radar", "fps_cap", "nvidia_shader_cache" }, plan.Items.Select(i => i.Id));
            // 0.3500 is normalised to 0.35. The 1200 is rejected with a warning that names it, so
            // fps_max gets no convar.
            Assert.Equal("0.35", plan.Convars["cl_radar_scale"]);
            Assert.False(plan.Convars.ContainsKey("fps_max"));
            Assert.Contains(plan.Warnings, w => w.Contains("1200"));
            Assert.Empty(plan.SystemActions);
            // These four items produce exactly one manual action and no system actions.
            Assert.Single(plan.ManualActions);

            PackStore store = Store();
            PackManifest basePack = MyPack(store);
            PackManifest optimised = store.CreateDerived(basePack, "优化方案", "optimize", null, plan.Convars, plan.Video);
            Assert.Equal("0", optimised.Params.Convars["cl_crosshair_recoil"]);
            Assert.Equal("0.35", optimised.Params.Convars["cl_radar_scale"]);
            // fps_max keeps the base pack's 0 from Make730, because the plan dropped the invalid
            // 1200.
            Assert.Equal("0", optimised.Params.Convars["fps_max"]);
        }
    }
}
