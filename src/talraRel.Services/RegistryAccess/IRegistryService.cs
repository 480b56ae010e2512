/*
 * Registry cleanup for COM add-in registrations, COM classes and product entries, in per-machine
 * and per-user forms. It also lists local users, built by a caller-supplied factory from a string.
 */
using System;
using System.Collections.Generic;
using talraRel.Services.User;
using Microsoft.Win32;

namespace talraRel.Services.RegistryAccess
{
    public interface IRegistryService
    {
        void RemoveComAddinRegistrationsPerMachine();
        void RemoveComAddinRegistrationsPerUser(string userRootKeyName);
        void DeleteProductRegistryEntries(RegistryKey registryHive);
        IEnumerable<IUser> GetAllUsersOfLocalSystem(Func<string,IUser> createUser);
        void RemoveComClassesPerMachine();
        void RemoveComClassesPerUser(string userClassesKey);
    }
}
