/*
 * Contract for a database upgrade step, run through one parameterless call.
 */
namespace OfflineObjects.Database
{
    interface IDatabaseUpgrade
    {
        void PerformUpgrade();
    }
}
