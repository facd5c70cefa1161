// Stand-in for IMAPI2Interop (the COM interop of Windows' Image Mastering API v2): the enums the
// project names, with the members it uses.
using System;

namespace IMAPI2Interop
{
    public enum IMAPI_MEDIA_PHYSICAL_TYPE
    {
        IMAPI_MEDIA_TYPE_UNKNOWN = 0,
        IMAPI_MEDIA_TYPE_DVDROM,
        IMAPI_MEDIA_TYPE_DVDPLUSR,
        IMAPI_MEDIA_TYPE_DVDPLUSRW,
        IMAPI_MEDIA_TYPE_DVDDASHR,
        IMAPI_MEDIA_TYPE_DVDDASHRW
    }

    public enum IMAPI_PROFILE_TYPE
    {
        IMAPI_PROFILE_TYPE_DVD_DASH_RECORDABLE,
        IMAPI_PROFILE_TYPE_DVD_DASH_REWRITABLE,
        IMAPI_PROFILE_TYPE_DVD_PLUS_RW,
        IMAPI_PROFILE_TYPE_DVD_PLUS_R
    }

    public enum IMAPI_FORMAT2_DATA_WRITE_ACTION
    {
        IMAPI_FORMAT2_DATA_WRITE_ACTION_VALIDATING_MEDIA,
        IMAPI_FORMAT2_DATA_WRITE_ACTION_FORMATTING_MEDIA,
        IMAPI_FORMAT2_DATA_WRITE_ACTION_INITIALIZING_HARDWARE,
        IMAPI_FORMAT2_DATA_WRITE_ACTION_CALIBRATING_POWER,
        IMAPI_FORMAT2_DATA_WRITE_ACTION_WRITING_DATA,
        IMAPI_FORMAT2_DATA_WRITE_ACTION_FINALIZATION,
        IMAPI_FORMAT2_DATA_WRITE_ACTION_COMPLETED,
        IMAPI_FORMAT2_DATA_WRITE_ACTION_VERIFYING
    }

    public enum IMAPI_BURN_VERIFICATION_LEVEL
    {
        IMAPI_BURN_VERIFICATION_NONE,
        IMAPI_BURN_VERIFICATION_QUICK,
        IMAPI_BURN_VERIFICATION_FULL
    }

    /// <summary>Feature page codes a recorder reports; the project only prints them.</summary>
    public enum IMAPI_FEATURE_PAGE_TYPE
    {
    }

    [Flags]
    public enum FsiFileSystems
    {
        FsiFileSystemNone = 0,
        FsiFileSystemUDF = 4
    }
}
