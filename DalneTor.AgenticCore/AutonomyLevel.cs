/*
 * Levels ordered from 1 upward, because agents compare them with >=.
 */
namespace DalneTor.AgenticCore
{
    public enum AutonomyLevel
    {
        Passive = 1,
        Suggestive = 2,
        Collaborative = 3,
        Autonomous = 4
    }
}
