/*
 * Exercises the four agents that Program.CreateBrain wires up by watching a temp folder and by
 * emitting signals straight onto the brain's bus. A single fixture builds and starts the brain
 * once for the whole class, and its queue collects every signal raised from then on. Because that
 * queue only grows, later tests either use payloads no other test produces or look only at what
 * arrives after a recorded count. Two tests change the shared AutonomyContext and put it back in a
 * finally block, so the other tests still see the same context.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalneTor.AgenticCore;
using DalneTor.AgenticCore.Agents;
using Xunit;

// The bus keeps its agents and subscribers in static collections for the whole run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalneTor.Tests
{
    /// <summary>
    /// One brain joined as the program joins it, watching a temp folder that holds an obj/ folder.
    /// </summary>
    public sealed class BrainFixture : IAsyncLifetime
    {
        /// <summary>
        /// Each fixture gets its own GUID-named folder under the temp path, so files left from an
        /// earlier run cannot be seen.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "dalnetor-" + Guid.NewGuid().ToString("N"));
        public AutonomyContext Context { get; } = new();
        public ConcurrentQueue<AgentSignal> Signals { get; } = new();
        public HyenBrain Brain { get; }

        public BrainFixture()
        {
            // The obj subfolder has to exist before CreateFile writes obj/Generated.cs into it.
            Directory.CreateDirectory(Path.Combine(Folder, "obj"));
            Brain = Program.CreateBrain(Folder, Context);
            // Subscribing here, before InitializeAsync starts the brain, means signals raised
            // during startup are queued too; a concurrent queue lets the test thread read it while
            // handlers add to it.
            AgentSignalBus.OnSignalEmitted += Signals.Enqueue;
        }

        /// <summary>
        /// xUnit calls this once, before the class's first test, so every test runs against an
        /// already started brain.
        /// </summary>
        public Task InitializeAsync() => Brain.StartAsync(CancellationToken.None);

        /// <summary>
        /// Stops the brain first, then unsubscribes from the static event so the queue stops
        /// growing once this class is done, then deletes the folder recursively.
        /// </summary>
        public async Task DisposeAsync()
        {
            await Brain.StopAsync(CancellationToken.None);
            AgentSignalBus.OnSignalEmitted -= Signals.Enqueue;
            Directory.Delete(Folder, true);
        }
    }

    public class AgentTests : IClassFixture<BrainFixture>
    {
        private readonly BrainFixture _fixture;

        public AgentTests(BrainFixture fixture) => _fixture = fixture;

        /// <summary>
        /// Writes a small file and returns its full path, which is the payload the tests later look
        /// for in FileChanged and SecurityRiskDetected signals.
        /// </summary>
        private string CreateFile(string relativePath)
        {
            var path = Path.Combine(_fixture.Folder, relativePath);
            File.WriteAllText(path, "// code");
            return path;
        }

        /// <summary>
        /// Calls Equals on the caller's payload, so a signal whose Payload is null simply fails the
        /// match; string payloads compare by value.
        /// </summary>
        private bool Saw(SignalType type, object payload) =>
            _fixture.Signals.Any(s => s.Type == type && payload.Equals(s.Payload));

        /// <summary>
        /// The watcher's events arrive a little later: waits at most ten seconds.
        /// </summary>
        private async Task<bool> WaitForAsync(SignalType type, object payload)
        {
            // This polls every 100 ms for up to 100 rounds and stops early once a match is seen;
            // the final Saw gives the result either way.
            for (var i = 0; i < 100 && !Saw(type, payload); i++) await Task.Delay(100);
            return Saw(type, payload);
        }

        /// <summary>
        /// Puts a signal straight on the brain's bus without going through the watcher, so no file
        /// needs to exist on disk.
        /// </summary>
        private Task EmitAsync(SignalType type, object payload) =>
            _fixture.Brain.NervousSystem.EmitAsync(new AgentSignal { Type = type, Payload = payload });

        [Fact]
        public async Task A_cs_file_created_in_the_folder_gives_FileChanged_but_a_txt_file_or_one_under_obj_does_not()
        {
            // Widget.cs is created last so that waiting for it covers the other three; the test
            // expects only the two top-level .cs files to be reported.
            var text = CreateFile("notes.txt");
            var generated = CreateFile(Path.Combine("obj", "Generated.cs"));
            var combined = CreateFile("Combined.cs");
            var code = CreateFile("Widget.cs");

            // Events come in order, so the earlier ones have been handled once this one is seen.
            Assert.True(await WaitForAsync(SignalType.FileChanged, code));
            Assert.True(Saw(SignalType.FileChanged, combined));
            Assert.False(Saw(SignalType.FileChanged, text));
            Assert.False(Saw(SignalType.FileChanged, generated));
        }

        [Fact]
        public async Task A_folder_that_does_not_exist_leaves_the_observer_idle()
        {
            // A separate observer, not registered with the brain, on a path that is never created;
            // the test passes if start and stop complete without throwing.
            var observer = new ObserverAgent(Path.Combine(_fixture.Folder, "missing"), _fixture.Brain.NervousSystem);

            await observer.InitializeAsync();
            await observer.ShutdownAsync();
        }

        [Fact]
        public async Task A_sensitive_file_name_gives_SecurityRiskDetected_unless_scanning_is_off()
        {
            // This file is written to disk, so the signal has to pass through the watcher before
            // the security agent sees it.
            var config = CreateFile("AppConfig.cs");
            Assert.True(await WaitForAsync(SignalType.SecurityRiskDetected, config));

            // Secrets.cs is never written; only its path is emitted as a FileChanged payload.
            var secret = Path.Combine(_fixture.Folder, "Secrets.cs");
            _fixture.Context.EnableSecurityScanning = false;
            try { await EmitAsync(SignalType.FileChanged, secret); }
            finally { _fixture.Context.EnableSecurityScanning = true; }
            // Checked straight after the await, with no polling.
            Assert.False(Saw(SignalType.SecurityRiskDetected, secret));
        }

        [Fact]
        public async Task A_service_file_gives_a_test_suggestion_unless_its_name_holds_Test_or_the_level_is_Passive()
        {
            // The expected payload is SUGGEST_TEST: followed by the file name without its
            // extension.
            CreateFile("OrderService.cs");
            Assert.True(await WaitForAsync(SignalType.SuggestionReady, "SUGGEST_TEST:OrderService"));

            await EmitAsync(SignalType.FileChanged, Path.Combine(_fixture.Folder, "OrderTestService.cs"));
            Assert.False(Saw(SignalType.SuggestionReady, "SUGGEST_TEST:OrderTestService"));

            // The level goes back to Suggestive in finally, so the other tests in this class still
            // see that level.
            _fixture.Context.Level = AutonomyLevel.Passive;
            try { await EmitAsync(SignalType.FileChanged, Path.Combine(_fixture.Folder, "InvoiceService.cs")); }
            finally { _fixture.Context.Level = AutonomyLevel.Suggestive; }
            Assert.False(Saw(SignalType.SuggestionReady, "SUGGEST_TEST:InvoiceService"));
        }

        [Fact]
        public async Task A_build_failure_gives_the_fix_cut_to_50_characters_and_an_empty_or_non_string_log_gives_nothing()
        {
            // Records the queue length so that only signals raised after this point are examined.
            var seen = _fixture.Signals.Count;
            // The log's second line contains "error", so the offline gateway returns a fix built
            // from that line, which is much longer than 50 characters.
            await EmitAsync(SignalType.BuildFailed, "Build started\nWidget.cs(12,5): error CS0103: The name 'widgetCount' does not exist in the current context");

            // Exactly one ActionRequired signal must follow, and its payload must be the full fix
            // text.
            var action = Assert.Single(_fixture.Signals.Skip(seen), s => s.Type == SignalType.ActionRequired);
            var fix = Assert.IsType<string>(action.Payload);
            Assert.True(fix.Length > 50);
            Assert.Equal($"Build Failed. Healer Suggestion: {fix[..50]}...", action.Message);

            seen = _fixture.Signals.Count;
            // Neither an empty string nor a non-string payload may produce an ActionRequired
            // signal.
            await EmitAsync(SignalType.BuildFailed, "");
            await EmitAsync(SignalType.BuildFailed, 42);
            Assert.DoesNotContain(_fixture.Signals.Skip(seen), s => s.Type == SignalType.ActionRequired);
        }
    }
}
