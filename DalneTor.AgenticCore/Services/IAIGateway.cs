/*
 * Text-in, text-out AI operations. HealingAgent calls SuggestFixAsync with a build error log.
 */
using System.Threading.Tasks;

namespace DalneTor.AgenticCore.Services
{
    public interface IAIGateway
    {
        Task<string> GenerateContentAsync(string prompt);
        Task<string> AnalyzeRiskAsync(string content);
        Task<string> SuggestFixAsync(string errorContext);
    }
}
