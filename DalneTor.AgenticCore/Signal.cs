/*
 * The signal kinds and the message object passed over the bus.
 */
using System;

namespace DalneTor.AgenticCore
{
    public enum SignalType
    {
        SystemReady,
        FileChanged,
        BuildFailed,
        TestFailed,
        SecurityRiskDetected,
        SuggestionReady,
        ActionRequired
    }

    public class AgentSignal
    {
        /// <summary>
        /// Each instance gets its own Id and a local-time Timestamp, set when the object is
        /// created.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        public SignalType Type { get; set; }
        public DateTime Timestamp { get; } = DateTime.Now;
        public string SourceAgent { get; set; } = "Unknown";
        public string Message { get; set; } = "";
        /// <summary>
        /// The payload type depends on the signal. FileChanged carries a path, BuildFailed a log,
        /// and SuggestionReady a "SUGGEST_TEST:" string, which receivers read with an as string
        /// cast.
        /// </summary>
        public object? Payload { get; set; }
    }
}
