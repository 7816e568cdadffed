/*
 * Reacts to FileChanged signals while security scanning is enabled. When a file's name contains
 * config, secret or key, it emits a SecurityRiskDetected signal carrying that path.
 */
using System;
using System.Threading.Tasks;
using DalneTor.AgenticCore.Services;

namespace DalneTor.AgenticCore.Agents
{
    public class SecurityAgent : IHyenAgent
    {
        private readonly AgentSignalBus _bus;
        private readonly IAIGateway _ai;
        private readonly AutonomyContext _context;

        public string Name => "SecurityAgent";
        public string Description => "Monitors for security vulnerabilities and patterns.";

        public SecurityAgent(AgentSignalBus bus, IAIGateway ai, AutonomyContext context)
        {
            _bus = bus;
            _ai = ai;
            _context = context;
        }

        public Task InitializeAsync() => Task.CompletedTask;
        public Task ShutdownAsync() => Task.CompletedTask;

        public async Task HandleSignalAsync(AgentSignal signal)
        {
            // The flag is read on every signal, so switching it in the shared context takes effect
            // from the next signal.
            if (!_context.EnableSecurityScanning) return;

            if (signal.Type == SignalType.FileChanged)
            {
                var path = signal.Payload as string;
                if (string.IsNullOrEmpty(path)) return;

                // Heuristic: Check filename for sensitive names
                string fileName = System.IO.Path.GetFileName(path).ToLower();
                if (fileName.Contains("config") || fileName.Contains("secret") || fileName.Contains("key"))
                {
                     // This signal also comes back to this agent through the bus, but it is not
                     // FileChanged, so it is ignored and cannot loop.
                     await _bus.EmitAsync(new AgentSignal 
                     { 
                         Type = SignalType.SecurityRiskDetected, 
                         SourceAgent = Name, 
                         Message = $"Sensitive file modified: {fileName}. Recommendation: Audit for hardcoded secrets.", 
                         Payload = path 
                     });
                }
            }
        }
    }
}
