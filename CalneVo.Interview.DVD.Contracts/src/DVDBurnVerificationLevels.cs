/*
 * Burn verification setting with fixed numeric values, rising from None through Quick to Full.
 */
namespace CalneVo.Interview.DVD
{
    public enum DVDBurnVerificationLevels
    {
        None = 0,
        Quick = 1,
        Full = 2
    }
}
