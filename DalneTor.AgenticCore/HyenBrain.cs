/*
 * A hosted service that owns a signal bus and the list of agents registered through it. StartAsync
 * emits a SystemReady signal, initializes the agents in registration order, then emits a second
 * SystemReady. StopAsync shuts the agents down in that same order. Agents must be registered
 * before StartAsync to be initialized.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using DalneTor.AgenticCore.Agents;

namespace DalneTor.AgenticCore
{
    public class HyenBrain : IHostedService
    {
        private readonly AgentSignalBus _bus;
        private readonly AutonomyContext _context;
        private readonly List<IHyenAgent> _registeredAgents = new();

        public HyenBrain(AutonomyContext context)
        {
            _bus = new AgentSignalBus();
            _context = context;
        }

        public AgentSignalBus NervousSystem => _bus;
        public AutonomyContext Policy => _context;

        public void RegisterAgent(IHyenAgent agent)
        {
            _registeredAgents.Add(agent);
            // The agent receives signals from this point on, so it sees the first SystemReady
            // before its InitializeAsync runs. Because the bus lists are static, it also hears
            // emits from any other bus instance.
            _bus.RegisterAgent(agent);
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            await _bus.EmitAsync(new AgentSignal 
            { 
                Type = SignalType.SystemReady, 
                SourceAgent = "HyenBrain", 
                Message = "Brain Initializing..." 
            });

            foreach (var agent in _registeredAgents)
            {
                // An initialization failure is only written to debug output. The agent stays on
                // the bus and keeps receiving signals.
                try
                {
                    await agent.InitializeAsync();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[ERROR] {agent.Name} Init Failed: {ex.Message}");
                }
            }

            await _bus.EmitAsync(new AgentSignal 
            { 
                Type = SignalType.SystemReady, 
                SourceAgent = "HyenBrain", 
                Message = "Brain Online. Agents Active." 
            });
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            foreach (var agent in _registeredAgents)
            {
                // There is no try/catch here, so a throwing ShutdownAsync stops the agents after
                // it from shutting down.
                await agent.ShutdownAsync();
            }
        }
    }
}
