/*
 * Tests the two evidence sinks that write JSON-lines files. The first test loads a plugin whose
 * install folder has no native library, so activation fails at the identity stage, and then reads
 * the bootstrap file. The second drives a lifecycle sink directly. It checks that a line recorded
 * before Configure is held and written once a path is set, that Configure is allowed once, and
 * which invocation records are refused. Each test owns a PluginFixture, and disposing it puts back
 * the Toolset's compiler slot.
 */
using System;
using System.IO;
using System.Linq;
using NWN2Toolset;
using Xunit;

namespace NWN2ScriptCompiler.ToolsetPlugin.Tests
{
    public class EvidenceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own temp root and
        /// support folders.
        /// </summary>
        private readonly PluginFixture _fixture = new PluginFixture();

        public void Dispose() { _fixture.Dispose(); }

        [Fact]
        public void AFailedActivationLeavesBootstrapLinesWithTheCodeAndNoPaths()
        {
            // The resolver is rooted at the fixture's LocalAppData, so the bootstrap file lands
            // under SupportRoot\Evidence.
            var bootstrap = new FilePluginBootstrapEvidenceSink(
                new PerUserProductSupportRootResolver(_fixture.LocalAppData));
            var entry = _fixture.CreateEntry(bootstrap: bootstrap);
            // Load runs without Startup and without InstallNativeCompiler, so the native runtime
            // file is missing and activation stops at the Identity stage.
            entry.Load(new NWN2ToolsetMainForm());

            string[] lines = File.ReadAllLines(bootstrap.EvidencePath);
            // Only the prefix is checked because the rest of the file name carries per-process
            // values.
            Assert.StartsWith(Path.Combine(_fixture.SupportRoot, "Evidence",
                "NWN2ScriptCompiler.ToolsetPlugin.bootstrap.process-"), bootstrap.EvidencePath);
            Assert.Contains("\"Event\":\"BootstrapStarted\"", lines[0]);
            Assert.Contains("\"ResolverSource\":\"InjectedLocalApplicationData\"", lines[0]);
            // The handoff line sits somewhere between the first line and the final failure line,
            // so any line may match.
            Assert.Contains(lines, line => line.Contains("\"Event\":\"ConfiguredEvidenceHandoff\""));
            string failure = lines.Last();
            Assert.Contains("\"Event\":\"ActivationFailed\",\"Stage\":\"Identity\",\"Code\":\"ACT-IDENTITY\"", failure);
            Assert.Contains("[Component=NativeRuntime;Failure=MissingFile]", failure);
            // The install name is checked in its JSON-escaped form, with each backslash doubled,
            // because that is how it would appear inside the line.
            Assert.DoesNotContain(_fixture.InstallName.Replace("\\", "\\\\"), failure);
            // Sequence numbers start at 1 and rise by one per line. The trailing comma keeps "1"
            // from matching "10".
            for (int index = 0; index < lines.Length; index++)
                Assert.Contains("\"Sequence\":" + (index + 1) + ",", lines[index]);
        }

        [Fact]
        public void LifecycleLinesAreHeldUntilConfiguredAndInvocationRulesAreKept()
        {
            // A fixed process id, UTC start time and session id make the evidence path fully
            // predictable.
            var sink = new FilePluginLifecycleEvidenceSink(4312, new DateTime(2024, 3, 5, 14, 7, 9, DateTimeKind.Utc), "session");
            // A record made before Configure still returns true; the line is held and written
            // later.
            Assert.True(sink.Record(PluginLifecycleEvent.LoadEntered, PluginLifecycleReason.None));
            string basePath = Path.Combine(_fixture.SupportRoot, "evidence");
            sink.Configure(basePath);
            // The file name is the base path, then ".process-4312.", then the start time as a
            // compact UTC stamp with seven fractional digits and a trailing Z, then
            // ".session.jsonl".
            Assert.Equal(Path.Combine(_fixture.SupportRoot, "evidence.process-4312.20240305T1407090000000Z.session.jsonl"),
                sink.EvidencePath);
            // A sink is configured at most once; a second call throws even with the same path.
            Assert.Throws<InvalidOperationException>(() => sink.Configure(basePath));

            // A valid main-script output carries an NCS length (3 here) and a 64-character hash.
            var output = new CompilerOutputEvidence { NcsLength = 3, NcsSha256 = new string('A', 64) };
            Assert.True(sink.RecordInvocation(CompilerInvocationEvent.Succeeded, CompilerInvocationReason.None,
                "r1", "main", false, null, output));
            Assert.True(sink.RecordInvocation(CompilerInvocationEvent.Succeeded, CompilerInvocationReason.IncludeOnly,
                "r2", "inc", false, null, null));
            // Refused: a success without output, output on an include-only success, an include-only
            // failure, an NDB hash without its length, and no request id.
            Assert.False(sink.RecordInvocation(CompilerInvocationEvent.Succeeded, CompilerInvocationReason.None,
                "r3", "main", false, null, null));
            Assert.False(sink.RecordInvocation(CompilerInvocationEvent.Succeeded, CompilerInvocationReason.IncludeOnly,
                "r3", "main", false, null, output));
            Assert.False(sink.RecordInvocation(CompilerInvocationEvent.Failed, CompilerInvocationReason.IncludeOnly,
                "r3", "main", false, null, null));
            // An NDB hash is set without any NDB length, which makes the following record invalid.
            output.NdbSha256 = new string('B', 64);
            Assert.False(sink.RecordInvocation(CompilerInvocationEvent.OutputPromoted, CompilerInvocationReason.None,
                "r3", "main", true, null, output));
            Assert.False(sink.RecordInvocation(CompilerInvocationEvent.Started, CompilerInvocationReason.None,
                " ", "main", false, null, null));

            string[] lines = File.ReadAllLines(sink.EvidencePath);
            // The three lines are the held LoadEntered record and the two accepted invocations;
            // refused records write nothing.
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("{\"Schema\":\"nwn2ee-toolset-plugin-evidence-v3\",\"SessionId\":\"session\",\"ProcessId\":4312,", lines[0]);
            Assert.Contains("\"Sequence\":1,\"RecordType\":\"Lifecycle\",\"Event\":\"LoadEntered\",\"Reason\":\"None\"", lines[0]);
            Assert.Contains("\"RequestId\":\"r1\",\"ScriptName\":\"main\",\"GenerateDebugInfo\":false," +
                "\"ProductIdentity\":\"Legends NWN2:EE Script Compiler 1.1.3 (64-bit)\",\"NcsLength\":3", lines[1]);
            Assert.Contains("\"Event\":\"Succeeded\",\"Reason\":\"IncludeOnly\"", lines[2]);
            // An include-only success carries no output fields at all.
            Assert.DoesNotContain("NcsLength", lines[2]);
        }
    }
}
