/*
 * Holds the result of one platform scan: one PlatformInstance per known client with its flags and
 * evidence, plus machine-wide findings about virtualization, Insider builds and protected files.
 */
using System.Collections.Generic;
using System.Linq;

namespace Cfg730.Core.Platform
{
    public sealed class PlatformInstance
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Installed { get; set; }
        public bool Running { get; set; }
        public string InstallPath { get; set; }
        public List<string> Evidence { get; set; } = new List<string>();
    }
    public sealed class PlatformSnapshot
    {
        /// <summary>
        /// Both shortcuts return the first matching instance in list order, or null when none
        /// matches, so they depend on the order in which Platforms was filled.
        /// </summary>
        public PlatformInstance Running { get { return Platforms.FirstOrDefault(p => p.Running); } }
        public PlatformInstance Installed { get { return Platforms.FirstOrDefault(p => p.Installed); } }
        public List<PlatformInstance> Platforms { get; set; } = new List<PlatformInstance>();
        public bool LooksLikeVirtualMachine { get; set; }
        public string VirtualizationDetail { get; set; }
        public bool WindowsInsider { get; set; }
        public string InsiderDetail { get; set; }
        public List<string> ProtectedFilesPresent { get; set; } = new List<string>();
    }
}
