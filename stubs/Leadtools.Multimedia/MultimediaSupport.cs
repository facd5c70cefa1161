// Stand-in for LEADTOOLS Multimedia's licence calls (a licensed toolkit, not served). It holds
// no licence: every unlock is refused, so the licence check stays in force.
using System;

namespace Leadtools.Multimedia.Common
{
    public enum LockType
    {
        RunTime,
    }

    public static class MultimediaSupport
    {
        /// <summary>Always refuses: no key unlocks a module here.</summary>
        public static void UnlockModule(string key, LockType lockType, string appId)
        {
            throw new UnauthorizedAccessException("The multimedia module could not be unlocked: no licence.");
        }

        /// <summary>Nothing is unlocked, so there is nothing to lock.</summary>
        public static void LockModules(LockType lockType, string appId)
        {
        }
    }
}
