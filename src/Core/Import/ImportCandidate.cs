/*
 * Holds one scan result (path, account fields, kind, note and a temporary directory) plus Cleanup,
 * which deletes that directory recursively and tries up to three times.
 */
using System.IO;

namespace Cfg730.Core.Import
{
    // 扫描结果候选项。
    public sealed class ImportCandidate
    {
        public string Path730 { get; set; }
        public string AccountId { get; set; }
        public string AccountName { get; set; }
        public string Kind { get; set; }
        public string Note { get; set; }
        public string TempDir { get; set; }

        public void Cleanup()
        {
            if (string.IsNullOrWhiteSpace(TempDir)) return;
            for (int tries = 0; tries < 3; tries++)
            {
                try
                {
                    if (!Directory.Exists(TempDir)) return;
                    Directory.Delete(TempDir, true);
                    return;
                }
                catch
                {
                    // After a failed attempt it waits 80 ms. After the third failure the loop ends
                    // and the exception is swallowed, so Cleanup never throws.
                    global::System.Threading.Thread.Sleep(80);
                }
            }
        }
    }
}
