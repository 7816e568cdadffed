/*
 * Checks HyenBrain's start and stop order using probe agents that write each lifecycle call to a
 * shared list. The brain's own SystemReady messages are added to the same list, so the final
 * sequence shows how the brain's announcements fall around agent startup. One probe throws during
 * initialisation to show that startup goes on past it and that it is still shut down.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DalneTor.AgenticCore;
using Xunit;

namespace DalneTor.Tests
{
    public class BrainLifecycleTests
    {
        /// <summary>
        /// On failure it throws before logging, so a failed initialisation leaves no init entry.
        /// </summary>
        private sealed class ProbeAgent : IHyenAgent
        {
            private readonly List<string> _log;
            private readonly bool _failInit;

            public ProbeAgent(string name, List<string> log, bool failInit = false)
            {
                Name = name;
                _log = log;
                _failInit = failInit;
            }

            public string Name { get; }
            public string Description => "Writes its lifecycle to a log.";

            public Task InitializeAsync()
            {
                if (_failInit) throw new InvalidOperationException("init failed");
                _log.Add($"{Name} init");
                return Task.CompletedTask;
            }

            public Task ShutdownAsync()
            {
                _log.Add($"{Name} shutdown");
                return Task.CompletedTask;
            }

            public Task HandleSignalAsync(AgentSignal signal) => Task.CompletedTask;
        }

        [Fact]
        public async Task Start_announces_the_brain_around_agent_startup_skipping_a_failing_agent_and_stop_shuts_each_down()
        {
            var log = new List<string>();
            var brain = new HyenBrain(new AutonomyContext());
            // Broken is registered first, so Probe's init only runs if startup carries on after
            // Broken throws.
            brain.RegisterAgent(new ProbeAgent("Broken", log, failInit: true));
            brain.RegisterAgent(new ProbeAgent("Probe", log));
            // Records only SystemReady signals whose source is HyenBrain, so signals from other
            // sources do not end up in the log.
            void Record(AgentSignal s)
            {
                if (s.Type == SignalType.SystemReady && s.SourceAgent == "HyenBrain") log.Add(s.Message);
            }

            // The handler is attached only while StartAsync runs and is removed in finally,
            // because the event is static and shared with every other brain.
            AgentSignalBus.OnSignalEmitted += Record;
            try { await brain.StartAsync(CancellationToken.None); }
            finally { AgentSignalBus.OnSignalEmitted -= Record; }
            await brain.StopAsync(CancellationToken.None);

            // Both agents are shut down, in the order they were registered, even though Broken
            // never finished initialising.
            Assert.Equal(new[] { "Brain Initializing...", "Probe init", "Brain Online. Agents Active.", "Broken shutdown", "Probe shutdown" }, log);
        }
    }
}
