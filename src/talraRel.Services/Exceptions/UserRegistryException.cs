/*
 * Common base for the user-registry errors, carrying only a message.
 */
using System;

namespace talraRel.Services.Exceptions
{
    public class UserRegistryException : Exception
    {
        public UserRegistryException(string message) : base(message)
        {
        }
    }
}
