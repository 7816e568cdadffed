/*
 * Fans each signal out in a fixed order: the static event first, then all async subscribers, then
 * all registered agents. The agent and subscriber bags are static, so every bus instance shares
 * one set of agents and one set of subscribers.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace DalneTor.AgenticCore
{
    public class AgentSignalBus
    {
        private static readonly ConcurrentBag<IHyenAgent> _agents = new();
        private static readonly ConcurrentBag<Func<AgentSignal, Task>> _subscribers = new();

        // Static event for cross-process or simple consumption
        public static event Action<AgentSignal>? OnSignalEmitted;

        public void RegisterAgent(IHyenAgent agent)
        {
            _agents.Add(agent);
        }

        public void Subscribe(Func<AgentSignal, Task> handler)
        {
            _subscribers.Add(handler);
        }

        /// <summary>
        /// If any subscriber task faults, the first await throws and agents never see that signal.
        /// An agent that emits from its handler re-enters this method, and that nested emit
        /// finishes before the outer await returns.
        /// </summary>
        public async Task EmitAsync(AgentSignal signal)
        {
            // Notify static listeners
            OnSignalEmitted?.Invoke(signal);

            // Notify async subscribers
            await Task.WhenAll(_subscribers.Select(s => s(signal)));

            // Notify participating agents
            await Task.WhenAll(_agents.Select(a => a.HandleSignalAsync(signal)));
        }
    }
}
