/*
 * Schema upgrade step whose PerformUpgrade runs and changes nothing.
 */
namespace OfflineObjects.Database
{
    internal class KSDatabaseSchema804 : IDatabaseUpgrade
    {
        public void PerformUpgrade()
        {
        }
    }
}
