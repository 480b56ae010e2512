/*
 * Thrown when a user's registry hive cannot be mounted; the message embeds the given profile id.
 */
namespace talraRel.Services.Exceptions
{
    public class UnableToMountUserRegistryException : UserRegistryException
    {
        public UnableToMountUserRegistryException(string profileId) : base($"Unable to mount registry of user {profileId}.")
        {
        }
    }
}
