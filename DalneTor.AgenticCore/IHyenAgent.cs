/*
 * The contract each agent implements: the brain calls the lifecycle methods, and the bus calls
 * HandleSignalAsync for every emitted signal.
 */
using System.Threading.Tasks;

namespace DalneTor.AgenticCore
{
    public interface IHyenAgent
    {
        string Name { get; }
        string Description { get; }
        
        // Lifecycle
        Task InitializeAsync();
        Task ShutdownAsync();

        Task HandleSignalAsync(AgentSignal signal);
    }
}
