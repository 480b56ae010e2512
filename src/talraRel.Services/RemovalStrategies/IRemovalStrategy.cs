/*
 * One removal approach, run as a whole by calling Cleanup.
 */
namespace talraRel.Services.RemovalStrategies
{
    public interface IRemovalStrategy
    {
        void Cleanup();
    }
}
