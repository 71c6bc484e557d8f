/*
 * Tests the adapter directly against a fake session whose answer each case sets. Each case checks
 * the reason in the last Failed invocation record and that no output was written. The fake
 * factory, preferences and stock compiler are fields shared by every adapter a test builds, so a
 * setting changed in one case carries into the next. Other cases cover unserved sources, refused
 * evidence, and how Dispose treats the stock compiler and the native session.
 */
using System;
using System.IO;
using System.Linq;
using ManagedNWScript;
using Xunit;

namespace NWN2ScriptCompiler.ToolsetPlugin.Tests
{
    /// <summary>The adapter's rules for each native answer, against a session that answers as told.</summary>
    public class AdapterTests : IDisposable
    {
        private readonly PluginFixture _fixture = new PluginFixture();
        private readonly FakeSessionFactory _session = new FakeSessionFactory();
        private readonly CompilerPreferences _preferences = new CompilerPreferences();
        private readonly ManagedScriptCompiler _stock = new ManagedScriptCompiler();

        public void Dispose() { _fixture.Dispose(); }

        /// <summary>
        /// Each adapter gets the fixture's contract, scripts and lifecycle sink, a verifier that
        /// accepts, and a "main" script to compile.
        /// </summary>
        private NativeScriptCompilerAdapter Adapter()
        {
            _fixture.Scripts.Add("main", "void main() {}");
            return new NativeScriptCompilerAdapter(_stock, _fixture.Contract(), _fixture.Scripts, _session,
                new AcceptingVerifier(), new ToolsetDiagnosticSink(), _fixture.Lifecycle, _preferences);
        }

        /// <summary>
        /// Earlier invocation records are cleared so that Last() is this compile's Failed record.
        /// </summary>
        private void Refusal(Func<INativeResourceProvider, NativeCompilerResult> answer, string reason, bool debug = false)
        {
            _preferences.GenerateNdb = debug;
            _session.Answer = answer;
            _fixture.Lifecycle.Invocations.Clear();
            Assert.NotEqual(string.Empty, Adapter().CompileFile("main", _fixture.Output));
            Assert.Equal("Failed/" + reason, _fixture.Lifecycle.Invocations.Last());
            Assert.Empty(Directory.GetFiles(_fixture.Output));
        }

        /// <summary>
        /// Diagnostics and includes are empty, so a Failure disposition built here has no error to
        /// match it.
        /// </summary>
        private static NativeCompilerResult Result(NativeCompilerStatus status,
            NativeCompilerDisposition disposition, byte[] ncs, byte[] ndb)
        {
            return new NativeCompilerResult(status, disposition, ncs, ndb, new NativeDiagnostic[0], new string[0]);
        }

        [Fact]
        public void EveryFaultyAnswerFailsTheCompileWithItsReason()
        {
            var ncs = new byte[] { 1 };
            // Disposition 0 is passed as is; status failures are checked before the disposition,
            // so its value does not matter here.
            Refusal(p => Result(NativeCompilerStatus.InternalError, 0, null, null), "NativeStatusFailure");
            Refusal(p => Result(NativeCompilerStatus.CallbackError, 0, null, null), "CallbackFailure");
            Refusal(p => null, "NativeResultInvalid");
            Refusal(p => Result(NativeCompilerStatus.Ok, NativeCompilerDisposition.Failure, null, null), "ResultContractInvalid");
            Refusal(p => Result(NativeCompilerStatus.Ok, NativeCompilerDisposition.Executable, null, null), "OutputMissing");
            Refusal(p => Result(NativeCompilerStatus.Ok, NativeCompilerDisposition.Executable, ncs, null), "DebugOutputMissing", true);
            Refusal(p => Result(NativeCompilerStatus.Ok, NativeCompilerDisposition.Executable, ncs, ncs), "UnexpectedDebugOutput");
            Refusal(p => Result(NativeCompilerStatus.Ok, NativeCompilerDisposition.IncludeOnly, ncs, null), "UnexpectedOutput");
            // An include name that the snapshot serves but the dependency file refuses: nothing is written.
            _preferences.GenerateDependencies = true;
            // GenerateDependencies stays set for the rest of this test, because the preferences
            // field is shared.
            Refusal(p => FakeSessionFactory.Executable(ncs, "inc-dash"), "AdapterFailure", true);
            // A provider fault is never thrown into native code, but still fails the compile.
            Refusal(p =>
            {
                byte[] content;
                // Removing the snapshot cache makes the served file unreadable, so Load answers
                // Error. The answer is a good result, yet the provider's fault still fails the
                // compile.
                Directory.Delete(Path.Combine(_fixture.SupportRoot, "Cache"), true);
                Assert.Equal(NativeResourceLoadStatus.Error, p.Load("main", 2009, out content));
                return FakeSessionFactory.Executable();
            }, "CallbackFailure");
        }

        [Fact]
        public void UnservedSourcesAndUnpersistedEvidenceFailTheCompile()
        {
            var adapter = Adapter();
            // No script named absent exists, so materializing fails.
            adapter.CompileFile("absent", _fixture.Output);
            Assert.Equal("Failed/SourceFailure", _fixture.Lifecycle.Invocations.Last());

            // With the sink refusing, the Started record already fails, before any native call.
            _fixture.Lifecycle.Accept = false;
            Assert.NotEqual(string.Empty, adapter.CompileFile("main", _fixture.Output));
            Assert.Equal("Failed/AdapterFailure", _fixture.Lifecycle.Invocations.Last());
            Assert.Empty(Directory.GetFiles(_fixture.Output));
        }

        [Fact]
        public void DisposeKeepsOrReleasesTheStockCompilerAsOwned()
        {
            var adapter = Adapter();
            // Without ownership, only the native session is disposed.
            adapter.Dispose();
            Assert.False(adapter.StockCompilerDisposed);
            Assert.True(_session.Disposed);

            adapter = Adapter();
            adapter.AssumeStockCompilerOwnershipForHostLifetime();
            adapter.Dispose();
            Assert.True(adapter.StockCompilerDisposed);

            // A native call still running when the host disposes the adapter pins the library.
            _session.Disposed = false;
            adapter = Adapter();
            // Dispose runs inside the native call while that call is still counted. The session is
            // therefore pinned rather than disposed, and the compile still succeeds.
            _session.Answer = p => { adapter.Dispose(); return FakeSessionFactory.Executable(); };
            Assert.Equal(string.Empty, adapter.CompileFile("main", _fixture.Output));
            Assert.True(_session.Pinned);
            Assert.False(_session.Disposed);
            Assert.Contains("NativeLibraryPinned/ActiveNativeCall", _fixture.Lifecycle.Events);
        }
    }
}
