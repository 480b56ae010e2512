/*
 * Holds what GetInstallerInformation reads from an uninstall entry; a default instance means the
 * entry was not recognised.
 */
namespace talraRel.Services.Installer
{
    public class InstallerInformation
    {
        public bool IsEmpowerInstaller { get; set; }
        public string DisplayName { get; set; }
        public string PublisherName { get; set; }
        public string UninstallString { get; set; }
        public InstallerType InstallerType { get; set; }
    }
}
