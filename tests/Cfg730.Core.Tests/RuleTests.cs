/*
 * Checks the low-level rules the jobs depend on. VcfgWriter edits in place, and escaped values
 * round-trip through the parser. The Vdf parser copes with a BOM, comments, bare words and
 * truncated input. PathGuard rejects anything outside the root or equal to it. Platform profiles
 * match launch options as whole words.
 */
using System.IO;
using System.Linq;
using Cfg730.Core.Config;
using Cfg730.Core.Infra;
using Cfg730.Core.Platform;
using Xunit;

namespace Cfg730.Core.Tests
{
    /// <summary>The rules the jobs rest on: config writing and parsing, path safety, launch-option judgement.</summary>
    public class RuleTests
    {
        /// <summary>
        /// CRLF line endings and a second block let the tests check that line endings are kept and
        /// where an inserted line lands.
        /// </summary>
        private const string Convars = "\"config\"\r\n{\r\n\t\"convars\"\r\n\t{\r\n\t\t\"Sensitivity\"\t\t\"1\"\r\n\t}\r\n\t\"other\"\r\n\t{\r\n\t\t\"fps_max\"\t\t\"0\"\r\n\t}\r\n}\r\n";

        [Fact]
        public void VcfgWriter_ReplacesInPlace_InsertsBeforeBlockBrace_AndEscapes()
        {
            // The key is matched without regard to case, so "sensitivity" replaces Sensitivity's
            // value and nothing else changes.
            string replaced = VcfgWriter.SetValue(Convars, "convars", "sensitivity", "2.5");
            Assert.Equal(Convars.Replace("\"1\"", "\"2.5\""), replaced);

            // fps_max exists only in "other", so setting it under "convars" inserts a new line
            // before that block's closing brace and leaves other's 0 alone.
            string inserted = VcfgWriter.SetValue(Convars, "convars", "fps_max", "400");
            Assert.Contains("\t\t\"fps_max\"\t\t\"400\"\r\n\t}\r\n\t\"other\"", inserted);
            Assert.Contains("\"fps_max\"\t\t\"0\"", inserted);

            // Quotes and backslashes are escaped and $ is left as is; the parser must unescape the
            // value back to the original.
            string escaped = VcfgWriter.SetValue(Convars, "convars", "name", "a\"b\\c$1");
            Assert.Contains("\"name\"\t\t\"a\\\"b\\\\c$1\"", escaped);
            Assert.Equal("a\"b\\c$1", Cs2ConfigParser.ParseConvarsText(escaped)["name"]);
        }

        [Fact]
        public void Vdf_HandlesEscapesCommentsAndTruncatedText()
        {
            // The input has a BOM, a header comment and a trailing comment, a bare unquoted value,
            // a duplicate key "a", and it ends mid-block inside an open quote.
            VdfNode root = Vdf.Parse("\uFEFF// header\n\"root\"\n{\n\t\"a\"\t\"x\\ty\\\"z\" // trailing\n\t\"bare\" word\n\t\"a\"\t\"last\"\n\t\"inner\"\n\t{\n\t\t\"k\"\t\"v");
            Assert.Equal("root", root.Key);
            // With duplicate keys, GetValue returns the last one and matches without regard to
            // case.
            Assert.Equal("last", root.GetValue("A"));
            Assert.Equal("x\ty\"z", root.Children[0].Value);
            Assert.Equal("word", root.GetValue("bare"));
            Assert.Equal("v", root.GetPath("inner", "k"));
            Assert.Null(root.GetPath("inner", "missing"));
            // Text with no root key yields null.
            Assert.Null(Vdf.Parse("{ }"));
        }

        [Fact]
        public void PathGuard_KeepsPathsUnderRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "s", "730");
            Assert.Equal(Path.Combine(root, "local", "a.cfg"), PathGuard.ResolveUnderRoot(root, "local/a.cfg"));
            // "../730x" reaches a sibling whose name begins with 730, and it must still be
            // rejected.
            Assert.Null(PathGuard.ResolveUnderRoot(root, "../730x/a.cfg"));
            Assert.Null(PathGuard.ResolveUnderRoot(root, "local/../../b.cfg"));
            // "." resolves to the root itself and is rejected. An absolute path is rejected even
            // when it lies inside the root.
            Assert.Null(PathGuard.ResolveUnderRoot(root, "."));
            Assert.Null(PathGuard.ResolveUnderRoot(root, Path.Combine(root, "a.cfg")));
        }

        [Fact]
        public void PlatformProfile_JudgesLaunchOptionsAsWholeWords()
        {
            // "-freqx" is a different word from -freq, so nothing is flagged. -FREQ=144 warns
            // regardless of case or the =value suffix.
            Assert.Empty(PlatformProfiles.Official.ValidateLaunchOptions("-novid -freqx 1"));
            PlatformIssue freq = Assert.Single(PlatformProfiles.Official.ValidateLaunchOptions("-novid -FREQ=144"));
            Assert.Equal("warn", freq.Level);
            // -insecure is a fail and -tickrate a warning, reported in the order they appear.
            Assert.Equal(new[] { "fail", "warn" }, PlatformProfiles.Official.ValidateLaunchOptions("-insecure -tickrate 128").Select(i => i.Level));
            Assert.Equal("warn", Assert.Single(PlatformProfiles.Get("perfectworld").ValidateLaunchOptions("-trusted")).Level);
            // An unknown profile name falls back to the same Official instance.
            Assert.Same(PlatformProfiles.Official, PlatformProfiles.Get("unknown"));
        }
    }
}
