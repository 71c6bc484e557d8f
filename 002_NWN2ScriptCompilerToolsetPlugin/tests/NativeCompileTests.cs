/*
 * Compiles through the Toolset's static CompileScript after the plugin has been started and loaded
 * with the real session factory, with the native library copied into the fixture's install folder.
 * The constructor writes an include that defines Add and a main script that includes it into the
 * module folder read by the resource manager. The tests check the written NCS, NDB and dependency
 * files and the hash in the OutputPromoted evidence. They also check that failing and include-only
 * compiles write nothing, that the factory refuses a library whose identity or hash does not
 * match, and that an exception in the resource callback ends a compile with CallbackError.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using NWN2Toolset;
using Xunit;

namespace NWN2ScriptCompiler.ToolsetPlugin.Tests
{
    /// <summary>The compile path through the real session factory and the native stand-in.</summary>
    public class NativeCompileTests : IDisposable
    {
        /// <summary>
        /// One fixture and one host form per test; the fixture also empties the shared module
        /// folder.
        /// </summary>
        private readonly PluginFixture _fixture = new PluginFixture();
        private readonly NWN2ToolsetMainForm _host = new NWN2ToolsetMainForm();

        public NativeCompileTests()
        {
            // Without this copy, loading fails at the identity stage, as EvidenceTests shows.
            _fixture.InstallNativeCompiler();
            PluginFixture.WriteScript("inc_util", "int Add(int a, int b) { return a + b; }\n");
            PluginFixture.WriteScript("main", "#include \"inc_util\"\nvoid main() { Add(1, 2); }\n");
        }

        public void Dispose() { _fixture.Dispose(); }

        /// <summary>
        /// Startup must come before Load. The assertion stops a test early if activation failed.
        /// </summary>
        private PluginEntry Loaded(IPluginLifecycleEvidenceSink lifecycle)
        {
            var entry = _fixture.CreateEntry(lifecycle: lifecycle);
            entry.Startup(_host);
            entry.Load(_host);
            Assert.Equal(PluginLoadState.Active, entry.LoadState);
            return entry;
        }

        [Fact]
        public void AGoodCompileWritesTheOutputsAndTheirEvidence()
        {
            // The default sink has no path until the plugin configures it during load; the check
            // at the end of the test finds it under SupportRoot\Evidence.
            var lifecycle = new FilePluginLifecycleEvidenceSink();
            var entry = Loaded(lifecycle);
            // Preferences are set after load and ask for both the NDB and the dependency file.
            entry.Preferences = new CompilerPreferences { GenerateNdb = true, GenerateDependencies = true };

            // An empty string from CompileScript means no errors.
            Assert.Equal(string.Empty, NWN2ToolsetMainForm.CompileScript("main", _fixture.Output));
            string ncs = Path.Combine(_fixture.Output, "main.ncs");
            Assert.StartsWith("NCS V1.0", File.ReadAllText(ncs));
            Assert.Equal("inc_util.nss 2\nmain.nss 3\n", File.ReadAllText(Path.Combine(_fixture.Output, "main.ndb")));
            // The target path has backslashes turned into slashes and its colon escaped. The main
            // script comes first and the include follows on a continuation line.
            Assert.Equal(ncs.Replace("\\", "/").Replace(":", "\\:") + ": main.nss \\\n  inc_util.nss\n",
                File.ReadAllText(Path.Combine(_fixture.Output, "main.d")));

            string promoted = File.ReadAllLines(lifecycle.EvidencePath)
                .Single(line => line.Contains("\"Event\":\"OutputPromoted\""));
            using (var sha = SHA256.Create())
            {
                // BitConverter gives uppercase hex pairs joined by dashes; removing the dashes
                // yields the 64-character form the evidence uses.
                string hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(ncs))).Replace("-", "");
                Assert.Contains("\"NcsSha256\":\"" + hash + "\"", promoted);
            }
            Assert.Equal(Path.Combine(_fixture.SupportRoot, "Evidence"), Path.GetDirectoryName(lifecycle.EvidencePath));
            // The compile snapshot folders under Cache have been removed by the time CompileScript
            // returns.
            Assert.Empty(Directory.GetDirectories(Path.Combine(_fixture.SupportRoot, "Cache")));
        }

        [Fact]
        public void ErrorsAndIncludeOnlyScriptsWriteNoOutput()
        {
            PluginFixture.WriteScript("missing", "#include \"inc_absent\"\nvoid main() {}\n");
            // An include file whose entry point stands only in a comment.
            PluginFixture.WriteScript("cmt", "// void main() {}\nint Two() { return 2; }\n");
            var lifecycle = new FilePluginLifecycleEvidenceSink();
            Loaded(lifecycle);
            var verify = new StringWriter();
            // Console output is captured to see what the Toolset's verify output receives. It is
            // restored in finally so that later tests write to the real console.
            TextWriter console = Console.Out;
            Console.SetOut(verify);
            try
            {
                Assert.Equal("missing.nss(1): Error: include file not found: inc_absent",
                    NWN2ToolsetMainForm.CompileScript("missing", _fixture.Output));
                // The include-only script returns no errors but produces no files; evidence
                // records it as an IncludeOnly success.
                Assert.Equal(string.Empty, NWN2ToolsetMainForm.CompileScript("cmt", _fixture.Output));
            }
            finally
            {
                Console.SetOut(console);
            }
            // Neither compile left any file in the output folder.
            Assert.Empty(Directory.GetFiles(_fixture.Output));
            // The error reaches the Toolset's verify output once.
            Assert.Equal("[verify Failure] missing.nss(1): Error: include file not found: inc_absent" + Environment.NewLine,
                verify.ToString());
            string evidence = File.ReadAllText(lifecycle.EvidencePath);
            Assert.Contains("\"Event\":\"Failed\",\"Reason\":\"CompilerDiagnosticsError\"", evidence);
            Assert.Contains("\"Event\":\"Succeeded\",\"Reason\":\"IncludeOnly\"", evidence);
        }

        [Fact]
        public void OnlyTheLibraryTheBuildNamedIsAccepted()
        {
            // Contract returns fresh settings, so changing them here affects no other test.
            var settings = _fixture.Contract();
            var factory = new NativeCompilerSessionFactory();
            string expected = settings.ExpectedNativeBuildIdentity;
            // Any identity other than the one the build recorded makes Create throw the contract
            // exception.
            settings.ExpectedNativeBuildIdentity = new string('0', 40);
            Assert.Throws<NativeCompilerContractException>(() => factory.Create(settings, new FileIdentityVerifier()));

            settings.ExpectedNativeBuildIdentity = expected;
            string kernel32 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libkernel32-standin.so");
            // A different library from the test folder, with the expected hash still in place,
            // fails the hash check with InvalidOperationException.
            settings.CompilerPath = kernel32;
            Assert.Throws<InvalidOperationException>(() => factory.Create(settings, new FileIdentityVerifier()));
            // Once its hash matches, the library passes the file check but is still refused as the
            // wrong native contract.
            settings.CompilerSha256 = FileIdentityVerifier.ComputeSha256(kernel32);
            Assert.Throws<NativeCompilerContractException>(() => factory.Create(settings, new FileIdentityVerifier()));
        }

        /// <summary>
        /// A resource provider that fails on every lookup.
        /// </summary>
        private sealed class FaultingProvider : INativeResourceProvider
        {
            public NativeResourceLoadStatus Load(string logicalName, uint resourceType, out byte[] content)
            {
                throw new IOException("gone");
            }
        }

        [Fact]
        public void AResourceCallbackFaultStopsTheNativeCompile()
        {
            // The session is created directly with the real verifier, without going through the
            // plugin.
            using (var session = new NativeCompilerSessionFactory().Create(_fixture.Contract(), new FileIdentityVerifier()))
            {
                // The include makes the compiler ask the provider for "x", and that request
                // throws.
                var result = session.Compile("main", System.Text.Encoding.UTF8.GetBytes("#include \"x\"\nvoid main() {}"),
                    false, false, new FaultingProvider());
                Assert.Equal(NativeCompilerStatus.CallbackError, result.Status);
                // The session is still usable: the faulted call left no result outstanding.
                Assert.Equal(NativeCompilerStatus.Ok, session.Compile("main",
                    System.Text.Encoding.UTF8.GetBytes("void main() {}"), false, false, new FaultingProvider()).Status);
            }
        }
    }
}
