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
        private readonly PluginFixture _fixture = new PluginFixture();
        private readonly NWN2ToolsetMainForm _host = new NWN2ToolsetMainForm();

        public NativeCompileTests()
        {
            _fixture.InstallNativeCompiler();
            _fixture.Scripts.Add("inc_util", "int Add(int a, int b) { return a + b; }\n");
            _fixture.Scripts.Add("main", "#include \"inc_util\"\nvoid main() { Add(1, 2); }\n");
            _fixture.Scripts.Add("missing", "#include \"inc_absent\"\nvoid main() {}\n");
            _fixture.Scripts.Add("broken", "void main() {\n  if (1) {\n}\n");
        }

        public void Dispose() { _fixture.Dispose(); }

        private PluginEntry Loaded(IPluginLifecycleEvidenceSink lifecycle = null)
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
            var lifecycle = new FilePluginLifecycleEvidenceSink();
            var entry = Loaded(lifecycle);
            entry.Preferences = new CompilerPreferences { GenerateNdb = true, GenerateDependencies = true };

            Assert.Equal(string.Empty, NWN2ToolsetMainForm.CompileScript("main", _fixture.Output));
            string ncs = Path.Combine(_fixture.Output, "main.ncs");
            Assert.StartsWith("NCS V1.0", File.ReadAllText(ncs));
            Assert.Equal("inc_util.nss 2\nmain.nss 3\n", File.ReadAllText(Path.Combine(_fixture.Output, "main.ndb")));
            Assert.Equal(ncs.Replace("\\", "/").Replace(":", "\\:") + ": main.nss \\\n  inc_util.nss\n",
                File.ReadAllText(Path.Combine(_fixture.Output, "main.d")));

            string promoted = File.ReadAllLines(lifecycle.EvidencePath)
                .Single(line => line.Contains("\"Event\":\"OutputPromoted\""));
            using (var sha = SHA256.Create())
            {
                string hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(ncs))).Replace("-", "");
                Assert.Contains("\"NcsSha256\":\"" + hash + "\"", promoted);
            }
            Assert.Equal(Path.Combine(_fixture.SupportRoot, "Evidence"), Path.GetDirectoryName(lifecycle.EvidencePath));
            Assert.Empty(Directory.GetDirectories(Path.Combine(_fixture.SupportRoot, "Cache")));
        }

        [Fact]
        public void ErrorsAndIncludeOnlyScriptsWriteNoOutput()
        {
            Loaded();
            Assert.Equal("missing.nss(1): Error: include file not found: inc_absent",
                NWN2ToolsetMainForm.CompileScript("missing", _fixture.Output));
            Assert.Equal("broken.nss(4): Error: unbalanced braces: missing '}'",
                NWN2ToolsetMainForm.CompileScript("broken", _fixture.Output));
            Assert.Equal(string.Empty, NWN2ToolsetMainForm.CompileScript("inc_util", _fixture.Output));
            Assert.Empty(Directory.GetFiles(_fixture.Output));
            Assert.Equal(new[] { "Failed/CompilerDiagnosticsError", "Failed/CompilerDiagnosticsError", "Succeeded/IncludeOnly" },
                _fixture.Lifecycle.Invocations.Where(value => value.StartsWith("Failed") || value.StartsWith("Succeeded")));
            Assert.Equal(2, _fixture.Diagnostics.Errors.Count);
        }

        [Fact]
        public void OnlyTheLibraryTheBuildNamedIsAccepted()
        {
            var settings = _fixture.Contract();
            var factory = new NativeCompilerSessionFactory();
            string expected = settings.ExpectedNativeBuildIdentity;
            settings.ExpectedNativeBuildIdentity = new string('0', 40);
            Assert.Throws<NativeCompilerContractException>(() => factory.Create(settings, new FileIdentityVerifier()));

            settings.ExpectedNativeBuildIdentity = expected;
            string kernel32 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libkernel32-standin.so");
            settings.CompilerPath = kernel32;
            Assert.Throws<InvalidOperationException>(() => factory.Create(settings, new FileIdentityVerifier()));
            settings.CompilerSha256 = FileIdentityVerifier.ComputeSha256(kernel32);
            Assert.Throws<NativeCompilerContractException>(() => factory.Create(settings, new FileIdentityVerifier()));
        }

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
            using (var session = new NativeCompilerSessionFactory().Create(_fixture.Contract(), new FileIdentityVerifier()))
            {
                var result = session.Compile("main", System.Text.Encoding.UTF8.GetBytes("#include \"x\"\nvoid main() {}"),
                    false, false, new FaultingProvider());
                Assert.Equal(NativeCompilerStatus.CallbackError, result.Status);
                // The session is still usable: the faulted call left no result outstanding.
                Assert.Equal(NativeCompilerStatus.Ok, session.Compile("main",
                    System.Text.Encoding.UTF8.GetBytes("void main() {}"), false, false, new FaultingProvider()).Status);
            }
        }

        [Fact]
        public void TogglingAndUnloadHandTheSlotBackToTheStockCompiler()
        {
            var stock = PluginFixture.Slot;
            var entry = Loaded();
            entry.PluginMenuItem.PerformClick();
            Assert.Same(stock, PluginFixture.Slot);
            Assert.StartsWith("The stock NWScript compiler", NWN2ToolsetMainForm.CompileScript("main", _fixture.Output));

            entry.PluginMenuItem.PerformClick();
            Assert.Equal(string.Empty, NWN2ToolsetMainForm.CompileScript("main", _fixture.Output));
            Assert.True(File.Exists(Path.Combine(_fixture.Output, "main.ncs")));

            entry.Unload(_host);
            entry.Shutdown(_host);
            Assert.Same(stock, PluginFixture.Slot);
            Assert.Equal(PluginLoadState.NotLoaded, entry.LoadState);
        }
    }
}
