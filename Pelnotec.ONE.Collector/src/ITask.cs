/*
 * Contract for task plugins, which run without producing cards.
 */
namespace Pelnotec.ONE.Collector
{
    public interface ITask
    {
        string Id { get; }

        string DisplayName { get; }

        string Name { get; }

        void Run();
    }
}
