/*
 * Mutable policy that agents read on each signal, so changes affect later signals.
 */
namespace DalneTor.AgenticCore
{
    public class AutonomyContext
    {
        public AutonomyLevel Level { get; set; } = AutonomyLevel.Suggestive;
        public bool EnableSelfHealing { get; set; } = false;
        public bool EnableSecurityScanning { get; set; } = true;
    }
}
