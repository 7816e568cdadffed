using System;
using System.IO;
using System.Threading.Tasks;
using DalneTor.AgenticCore.Agents;
using DalneTor.AgenticCore.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DalneTor.AgenticCore
{
    public static class Program
    {
        /// <summary>
        /// Watches the folder given as the first argument, else the current folder, and prints each
        /// signal until Ctrl+C or SIGTERM stops the host.
        /// </summary>
        public static async Task Main(string[] args)
        {
            var brain = CreateBrain(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory(), new AutonomyContext());
            AgentSignalBus.OnSignalEmitted += s => Console.WriteLine($"[{s.SourceAgent}] {s.Type}: {s.Message}");

            var builder = Host.CreateApplicationBuilder();
            builder.Services.AddHostedService(_ => brain);
            await builder.Build().RunAsync();
        }

        /// <summary>
        /// The brain with its four agents, all built on the brain's own bus.
        /// </summary>
        public static HyenBrain CreateBrain(string watchPath, AutonomyContext context)
        {
            var brain = new HyenBrain(context);
            var bus = brain.NervousSystem;
            IAIGateway ai = new OfflineAIGateway();
            brain.RegisterAgent(new ObserverAgent(watchPath, bus));
            brain.RegisterAgent(new SecurityAgent(bus, ai, context));
            brain.RegisterAgent(new TestAgent(bus, ai, context));
            brain.RegisterAgent(new HealingAgent(bus, ai, context));
            return brain;
        }
    }
}
