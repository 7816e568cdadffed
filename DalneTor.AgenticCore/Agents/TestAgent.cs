/*
 * Watches FileChanged signals for source files whose names end in Service, Model or ViewModel and
 * that are not tests. At Suggestive level or higher, it emits a SuggestionReady signal with a
 * payload of "SUGGEST_TEST:" followed by the class name.
 */
using System;
using System.Threading.Tasks;
using DalneTor.AgenticCore.Services;

namespace DalneTor.AgenticCore.Agents
{
    public class TestAgent : IHyenAgent
    {
        private readonly AgentSignalBus _bus;
        private readonly IAIGateway _ai;
        private readonly AutonomyContext _context;
        
        public string Name => "TestAgent";
        public string Description => "Generates and maintains test suites.";

        public TestAgent(AgentSignalBus bus, IAIGateway ai, AutonomyContext context)
        {
            _bus = bus;
            _ai = ai;
            _context = context;
        }

        public Task InitializeAsync() => Task.CompletedTask;
        public Task ShutdownAsync() => Task.CompletedTask;

        public async Task HandleSignalAsync(AgentSignal signal)
        {
            if (signal.Type == SignalType.FileChanged)
            {
                var path = signal.Payload as string;
                if (string.IsNullOrEmpty(path)) return;

                // If a source file is changed, suggest a test
                string fileName = System.IO.Path.GetFileNameWithoutExtension(path);
                // The checks are case-sensitive suffix tests on the name without its extension.
                // UserService.cs yields UserService and passes. Any name ending in ViewModel
                // already ends in Model.
                if (fileName.EndsWith("Service") || fileName.EndsWith("Model") || fileName.EndsWith("ViewModel"))
                {
                    // Any name containing "Tests" also contains "Test". This test runs anywhere in
                    // the name, so TestDataService is skipped even though it ends in Service.
                    if (!fileName.Contains("Test") && !fileName.Contains("Tests"))
                    {
                        await SuggestTestAsync(fileName, path);
                    }
                }
            }
        }

        private async Task SuggestTestAsync(string className, string filePath)
        {
            string msg = $"I noticed you created '{className}'.";
            
            // Level 2+ : Suggestive
            if (_context.Level >= AutonomyLevel.Suggestive)
            {
                msg += " initiating analysis for test generation...";
                await _bus.EmitAsync(new AgentSignal 
                { 
                    Type = SignalType.SuggestionReady, 
                    SourceAgent = Name, 
                    Message = msg, 
                    Payload = $"SUGGEST_TEST:{className}" 
                });
            }
        }
    }
}
