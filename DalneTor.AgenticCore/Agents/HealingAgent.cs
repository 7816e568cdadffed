/*
 * Turns a BuildFailed signal carrying an error log into an ActionRequired signal. That new signal
 * holds the fix text returned by the AI gateway and is emitted back on the same bus.
 */
using System;
using System.Threading.Tasks;
using DalneTor.AgenticCore.Services;

namespace DalneTor.AgenticCore.Agents
{
    public class HealingAgent : IHyenAgent
    {
        private readonly AgentSignalBus _bus;
        private readonly IAIGateway _ai;
        private readonly AutonomyContext _context;

        public string Name => "HealingAgent";
        public string Description => "Auto-fixes compiler errors and applies refactoring patterns.";

        public HealingAgent(AgentSignalBus bus, IAIGateway ai, AutonomyContext context)
        {
            _bus = bus;
            _ai = ai;
            _context = context;
        }

        public Task InitializeAsync() => Task.CompletedTask;
        public Task ShutdownAsync() => Task.CompletedTask;

        public async Task HandleSignalAsync(AgentSignal signal)
        {
            // All other signal types are ignored. A payload that is not a string becomes null
            // through the as cast, and the analysis then returns early.
            if (signal.Type == SignalType.BuildFailed)
            {
                await AnalyzeBuildFailureAsync(signal.Payload as string);
            }
        }

        private async Task AnalyzeBuildFailureAsync(string? errorLog)
        {
            if (string.IsNullOrEmpty(errorLog)) return;

            var fix = await _ai.SuggestFixAsync(errorLog);
            // The Message keeps at most the first 50 characters of the fix and always appends
            // "...". A 120-character fix shows 50 characters, while a 20-character fix shows all
            // 20. The full text goes in Payload.
            await _bus.EmitAsync(new AgentSignal 
            { 
                Type = SignalType.ActionRequired, 
                SourceAgent = Name, 
                Message = $"Build Failed. Healer Suggestion: {fix.Substring(0, Math.Min(50, fix.Length))}...", 
                Payload = fix 
            });
        }
    }
}
