// Stand-in for the remote AI service behind IAIGateway, which cannot be reached here: it answers
// from the text it is given, with no model behind it.
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DalneTor.AgenticCore.Services
{
    public class OfflineAIGateway : IAIGateway
    {
        public Task<string> GenerateContentAsync(string prompt) => Task.FromResult($"// TODO: {prompt}");

        public Task<string> AnalyzeRiskAsync(string content) => Task.FromResult($"Not analysed offline: {content.Length} characters.");

        /// <summary>
        /// Points at the log's first line that names an error, else its first line.
        /// </summary>
        public Task<string> SuggestFixAsync(string errorContext)
        {
            var lines = errorContext.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var error = lines.FirstOrDefault(l => l.Contains("error", StringComparison.OrdinalIgnoreCase)) ?? lines.FirstOrDefault() ?? errorContext;
            return Task.FromResult($"Fix the first error reported: {error}");
        }
    }
}
