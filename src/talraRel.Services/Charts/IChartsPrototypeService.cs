/*
 * Removes the charts prototype for one mounted user hive or machine-wide.
 */
namespace talraRel.Services.Charts
{
    public interface IChartsPrototypeService
    {
        void RemoveChartsPrototypePerUser(string userRegistryMountPoint);
        void RemoveChartsPrototypePerMachine();
    }
}
