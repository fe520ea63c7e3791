/*
 * Plain data holders for a deployment and its outcome. A DeployRecord groups the per-file
 * DeployFileRecord entries with pack, account, timing and outcome fields. DeployResult and
 * RestoreResult carry what a deploy or restore call reports back. None of the classes contain
 * logic, and their Warnings and Files lists start empty rather than null, so callers can add to
 * them straight away.
 */
using System.Collections.Generic;

namespace Cfg730.Core.Deploy
{
    public sealed class DeployFileRecord
    {
        public string Role { get; set; }       // user_convars / user_keys / video / remote_convars / remote_keys
        public string RelPath { get; set; }    // local/cfg/cs2_xxx 或 remote/cs2_xxx.vcfg
        /// <summary>
        /// The Before fields describe the file as it stood prior to the write and AfterSha256
        /// describes it afterwards; Written records whether a write happened.
        /// </summary>
        public bool BeforeExists { get; set; }
        public string BeforeSha256 { get; set; }
        public string AfterSha256 { get; set; }
        public bool Written { get; set; }
    }

    public sealed class DeployRecord
    {
        public string Id { get; set; }
        public string PackId { get; set; }
        public string PackName { get; set; }
        public string SourceAccount { get; set; }   // Steam account id (from path730)
        public string SourceAccountName { get; set; } // PersonaName 快照
        public string Target730 { get; set; }
        public string StartedAt { get; set; }
        public string CompletedAt { get; set; }
        public bool Success { get; set; }
        public bool RolledBack { get; set; }
        public string RestoredAt { get; set; }
        public string Error { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
        public List<DeployFileRecord> Files { get; set; } = new List<DeployFileRecord>();
    }

    public sealed class DeployResult
    {
        public bool Success { get; set; }
        public bool RolledBack { get; set; }
        public string Error { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
        public string CheckpointId { get; set; }
        public string RecordPath { get; set; }
        public List<DeployFileRecord> Files { get; set; } = new List<DeployFileRecord>();
    }

    public sealed class RestoreResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public int Restored { get; set; }
    }
}
