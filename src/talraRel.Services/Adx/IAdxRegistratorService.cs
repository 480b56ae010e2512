/*
 * Contract for deregistering the known add-in assemblies under an installation folder.
 */
namespace talraRel.Services.Adx
{
    public interface IAdxRegistratorService
    {
        void DeregisterWellKnownAddins(string installationFolder);
    }
}
