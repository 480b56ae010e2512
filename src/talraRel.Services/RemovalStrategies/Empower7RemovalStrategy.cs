/*
 * Removes per-user data for each user the registry service reports. Cleanup logs the run, and
 * PerUserCleanup gets the users from CydaDexRegistryService, which builds them through the
 * injected factory. It then calls CleanUserProfile on each user with an empty list of already
 * removed MSI product GUIDs. An exception that escapes the loop stops the remaining users and is
 * only logged.
 */
using System;
using System.Linq;
using talraRel.Services.RegistryAccess;
using talraRel.Services.User;
using mio.Common.Core.Logging;

namespace talraRel.Services.RemovalStrategies
{
    public class Empower7RemovalStrategy : IRemovalStrategy
    {
        /// <summary>
        /// Factory from a string to Empower7User, handed to GetAllUsersOfLocalSystem so the
        /// registry service creates the user objects.
        /// </summary>
        private readonly Func<string, Empower7User> _createUser;
        private readonly CydaDexRegistryService _addinRegistryService;
        private readonly ILogWrapper _logWrapper;

        public Empower7RemovalStrategy(Func<string, Empower7User> createUser,
            CydaDexRegistryService addinRegistryService, ILogWrapper logWrapper)
        {
            _createUser = createUser;
            _addinRegistryService = addinRegistryService;
            _logWrapper = logWrapper;
        }

        public void Cleanup()
        {
            try
            {
                _logWrapper.Info($"Removing empower 7 - {DateTime.Now}");

                PerUserCleanup();

                _logWrapper.Info($"Finished removing empower 7 - {DateTime.Now}");
            }
            catch (Exception ex)
            {
                _logWrapper.Error(ex);
            }
        }

        private void PerUserCleanup()
        {
            _logWrapper.Debug("Starting cleanup for each available profile...");

            _logWrapper.Trace("Getting all users of the local system");

            // ToList runs the whole enumeration, including every factory call, before the first
            // profile is cleaned.
            var users = _addinRegistryService.GetAllUsersOfLocalSystem(_createUser).ToList();

            foreach (var user in users)
            {
                // Empower7User.CleanUserProfile ignores this list and unmounts its hive in its own
                // finally block.
                user.CleanUserProfile(new string[] { });
            }
        }
    }
}
