/*
 * Signals that a registry hive is already mounted, with a fixed message.
 */
namespace talraRel.Services.Exceptions
{
    public class UserRegistryAlreadyMountedException : UserRegistryException
    {
        public UserRegistryAlreadyMountedException() : base("Registry already mounted!")
        {
        }
    }
}
