/*
 * Unlocks and relocks the multimedia library's runtime modules under an application ID, using a
 * default ID when none is given. App unlocks them at startup and locks them on exit.
 */
using Leadtools.Multimedia.Common;
using System;

namespace CalneVo.Interview
{
    public class UnlockSupport
    {
        private const string SZ_DEFAULTAPPID =
           "CalneVo.Interview.DVD";
        public UnlockSupport()
        {

        }

        /// <summary>
        /// Base keys are tried first and extra keys after them, and an empty extra array adds
        /// nothing.
        /// </summary>
        public void Unlock(string pszAppID, String[] ppszExtraKeys)
        {
            if (pszAppID == null || pszAppID.Length == 0)
            {
                pszAppID = SZ_DEFAULTAPPID;
            }

            Unlock2(pszAppID, LtmmSerialNumber.GetBaseKeys());
            Unlock2(pszAppID, ppszExtraKeys);
        }

        /// <summary>
        /// Empty keys are skipped, and any key whose unlock throws is ignored, so one failing key
        /// does not stop the others.
        /// </summary>
        public void Unlock2(string pszAppID, String[] ppszKeys)
        {
            for (int i = 0; i < ppszKeys.Length; i++)
            {
                string pszUnlockKey = ppszKeys[i];
                if (pszUnlockKey.Length > 0)
                {
                    try
                    {
                        MultimediaSupport.UnlockModule(pszUnlockKey,
                            LockType.RunTime,
                            pszAppID);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Failures are swallowed, so locking on exit cannot raise an error.
        /// </summary>
        public void Lock(string pszAppID)
        {
            if (pszAppID == null || pszAppID.Length == 0)
            {
                pszAppID = SZ_DEFAULTAPPID;
            }

            try
            {
                MultimediaSupport.LockModules(LockType.RunTime, pszAppID);
            }
            catch (Exception)
            {
            }
        }
    }

}
