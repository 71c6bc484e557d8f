/*
 * Tests two pieces the compile path uses. ScriptResourceSnapshotMaterializer copies the winning
 * script candidates, and the editor's current text, into a fresh compile folder that is deleted on
 * dispose. ToolsetDependencyFile.Create formats an escaped make rule from an output path, a source
 * and its includes.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace NWN2ScriptCompiler.ToolsetPlugin.Tests
{
    public class SnapshotTests : IDisposable
    {
        private readonly PluginFixture _fixture = new PluginFixture();

        public void Dispose() { _fixture.Dispose(); }

        [Fact]
        public void TheSnapshotHoldsEachWinnerAndTheEditorText()
        {
            // Names are matched without regard to case. "inc_util" with precedence 5 beats
            // "INC_Util" with precedence 1, "bad name" is skipped, and the editor text for Main
            // replaces the stored text.
            var scripts = _fixture.Scripts;
            scripts.Add("Main", "stored");
            scripts.Add("INC_Util", "low", 1);
            scripts.Add("inc_util", "high", 5);
            scripts.Add("bad name", "skipped");
            scripts.Editors["Main"] = "edited";
            string cache = Path.Combine(_fixture.Root, "cache");
            var materializer = new ScriptResourceSnapshotMaterializer(scripts, cache);

            string root;
            // Disposing the snapshot deletes its folder, which the check after the block confirms.
            using (var snapshot = materializer.Materialize("Main.nss"))
            {
                root = snapshot.Root;
                Assert.StartsWith(Path.Combine(cache, "compile-"), root);
                Assert.Equal(Path.Combine(root, "Main.nss"), snapshot.SourcePath);
                Assert.Equal("edited", File.ReadAllText(snapshot.SourcePath));
                // The winner is written under the lower-case file name whatever the candidate's
                // casing.
                Assert.Equal("high", File.ReadAllText(Path.Combine(root, "inc_util.nss")));
                // Mapping values are sorted ordinally so the comparison does not depend on
                // dictionary order.
                Assert.Equal(new[] { "Main.nss", "inc_util.nss" }, snapshot.PathMappings.Values.OrderBy(v => v, StringComparer.Ordinal));
            }
            Assert.False(Directory.Exists(root));

            // An unknown name and a 33-character name are both refused, and neither leaves a
            // folder in the cache.
            Assert.Throws<InvalidOperationException>(() => materializer.Materialize("absent"));
            Assert.Throws<InvalidOperationException>(() => materializer.Materialize(new string('a', 33)));
            Assert.Empty(Directory.GetDirectories(cache));
            // The cache root must be an absolute path.
            Assert.Throws<InvalidOperationException>(() => new ScriptResourceSnapshotMaterializer(scripts, "relative"));
        }

        [Fact]
        public void TheDependencyFileIsAStableEscapedMakeRule()
        {
            // Includes are lower-cased and deduplicated (INC_B and inc_b become one), given ".nss"
            // if missing, and sorted; the source itself is left out. The space and the colon in
            // the target are escaped with backslashes.
            Assert.Equal("C\\:/out\\ dir/main.ncs: main.nss \\\n  inc_a.nss \\\n  inc_b.nss\n",
                ToolsetDependencyFile.Create("C:\\out dir\\main.ncs", "main.nss",
                    new[] { "INC_B", "inc_a.nss", "inc_b", "Main" }));
            // "$" is doubled and "#" escaped, and the source "x" gains ".nss". With no includes
            // the rule is a single line.
            Assert.Equal("a$$b\\#.ncs: x.nss\n", ToolsetDependencyFile.Create("a$b#.ncs", "x", new string[0]));
            // A newline cannot be escaped in a make rule, so it is refused.
            Assert.Throws<InvalidOperationException>(() => ToolsetDependencyFile.Create("a\nb", "x", new string[0]));
            // A hyphenated include name is refused.
            Assert.Throws<InvalidOperationException>(() => ToolsetDependencyFile.Create("a", "x", new[] { "bad-name" }));
        }
    }
}
