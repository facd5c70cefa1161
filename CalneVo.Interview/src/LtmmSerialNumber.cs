/*
 * Supplies the two base unlock keys that UnlockSupport.Unlock tries before any extra keys.
 */
namespace CalneVo.Interview
{
    public class LtmmSerialNumber
    {
        public static string LTMM_SERIAL_NUMBER = "<LTMM_SERIAL_NUMBER>";
        public static string DVD_SERIAL_NUMBER = "<DVD_SERIAL_NUMBER>";

        public static string[] GetBaseKeys()
        {
            return new string[] { LTMM_SERIAL_NUMBER, DVD_SERIAL_NUMBER };
        }
    }

}
