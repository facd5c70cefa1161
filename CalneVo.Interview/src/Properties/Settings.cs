/*
 * Gives typed access to the client's settings. Each property reads the settings indexer under its
 * own name and casts the object it gets back. The settings provider converts that value to the
 * property's type, taking it from the config file or, when the file has none, from the
 * DefaultSettingValue string. Every read goes through the one instance held by Default.
 */
namespace CalneVo.Interview.Properties
{
    /// <summary>
    /// The client's settings, with their defaults; CalneVo.Interview.exe.config may override them.
    /// RecordingFileDir is per user (set from the settings dialog).
    /// </summary>
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that access from several threads is serialized; this
        /// single wrapped instance is the only one handed out.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>Address of the interview web service; the client puts this machine's DNS name in place of the host.</summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("https://localhost/")]
        public string ServiceBaseAddress
        {
            // The indexer returns object, so each getter's cast must match the declared property
            // type or the read throws InvalidCastException.
            get { return (string)this["ServiceBaseAddress"]; }
        }

        /// <summary>
        /// The default string "True" is converted to bool. Application-scoped settings like this
        /// one have no setter and can only be changed in the config file.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("True")]
        public bool IgnoreUntrustedCert
        {
            get { return (bool)this["IgnoreUntrustedCert"]; }
        }

        /// <summary>
        /// Read as an int; the default of 300, counted in seconds as the name says, is five
        /// minutes.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("300")]
        public int AutoLogoffTimeoutSeconds
        {
            get { return (int)this["AutoLogoffTimeoutSeconds"]; }
        }

        /// <summary>
        /// The string must name a member of the SignalR client's TraceLevels enum; the default
        /// names None.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("None")]
        public Microsoft.AspNet.SignalR.Client.TraceLevels SignalRTraceLevel
        {
            get { return (Microsoft.AspNet.SignalR.Client.TraceLevels)this["SignalRTraceLevel"]; }
        }

        /// <summary>
        /// Converted to bool; on by default.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("True")]
        public bool UseSecondScreen
        {
            get { return (bool)this["UseSecondScreen"]; }
        }

        /// <summary>
        /// The default must be the name of a WPFMediaKit VideoRendererType member; here it is
        /// EnhancedVideoRenderer.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("EnhancedVideoRenderer")]
        public WPFMediaKit.DirectShow.MediaPlayers.VideoRendererType VideoRenderer
        {
            get { return (WPFMediaKit.DirectShow.MediaPlayers.VideoRendererType)this["VideoRenderer"]; }
        }

        /// <summary>
        /// "Default" here is the name of a ClockSourceEnum member, not a reference to the settings
        /// defaults.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("Default")]
        public CalneVo.Interview.WPFMediaKitExtensions.MediaPlayers.ClockSourceEnum ClockSource
        {
            get { return (CalneVo.Interview.WPFMediaKitExtensions.MediaPlayers.ClockSourceEnum)this["ClockSource"]; }
        }

        /// <summary>
        /// Off unless the config file sets it to True.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool ScreenShotMode
        {
            get { return (bool)this["ScreenShotMode"]; }
        }

        /// <summary>
        /// The default of 1000, counted in milliseconds as the name says, is one second.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("1000")]
        public int TransitionDelayMS
        {
            get { return (int)this["TransitionDelayMS"]; }
        }

        /// <summary>
        /// Defaults to the empty string, so the property reads as empty rather than null unless the
        /// config file sets it.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string RemoteAccessDisplayUrl
        {
            get { return (string)this["RemoteAccessDisplayUrl"]; }
        }

        /// <summary>
        /// Declared as long, so the getter must cast to long; an int cast of the boxed value would
        /// throw.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("30")]
        public long MinimumAvailableRecordingMinutes
        {
            get { return (long)this["MinimumAvailableRecordingMinutes"]; }
        }

        /// <summary>
        /// Converted to bool; on by default.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("True")]
        public bool AllowImport
        {
            get { return (bool)this["AllowImport"]; }
        }

        /// <summary>
        /// Converted to bool; off by default.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool ImportTestMode
        {
            get { return (bool)this["ImportTestMode"]; }
        }

        /// <summary>
        /// Converted to bool; on by default.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("True")]
        public bool StartServices
        {
            get { return (bool)this["StartServices"]; }
        }

        /// <summary>
        /// Converted to bool; off by default.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool CreateFFMpegReports
        {
            get { return (bool)this["CreateFFMpegReports"]; }
        }

        /// <summary>
        /// Read as an int; the default 1500000 is 1.5 million.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("1500000")]
        public int ExportVideoBitRate
        {
            get { return (int)this["ExportVideoBitRate"]; }
        }

        /// <summary>
        /// Read as an int; the default is 23.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("23")]
        public int ExportVideoTargetCRF
        {
            get { return (int)this["ExportVideoTargetCRF"]; }
        }

        /// <summary>
        /// Read as an int multiplier; the default is 2.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("2")]
        public int ExportVideoBufferFactor
        {
            get { return (int)this["ExportVideoBufferFactor"]; }
        }

        /// <summary>
        /// Read as an int; the default 128000 is 128 thousand.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("128000")]
        public int ExportAudioBitRate
        {
            get { return (int)this["ExportAudioBitRate"]; }
        }

        /// <summary>
        /// Read as an int count; the default is 2.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("2")]
        public int ExportAudioChannels
        {
            get { return (int)this["ExportAudioChannels"]; }
        }

        /// <summary>
        /// The default names the Main member of VideoProfileEnum.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("Main")]
        public CalneVo.Interview.VideoExport.VideoProfileEnum ExportVideoProfile
        {
            get { return (CalneVo.Interview.VideoExport.VideoProfileEnum)this["ExportVideoProfile"]; }
        }

        /// <summary>
        /// The default names the Level4_0 member of DecoderLevelEnum.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("Level4_0")]
        public CalneVo.Interview.VideoExport.DecoderLevelEnum ExportVideoLevel
        {
            get { return (CalneVo.Interview.VideoExport.DecoderLevelEnum)this["ExportVideoLevel"]; }
        }

        /// <summary>
        /// Declared as double, so the "1" default becomes 1.0 and the getter must cast to double.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("1")]
        public double ExportVideoScaleFactor
        {
            get { return (double)this["ExportVideoScaleFactor"]; }
        }

        /// <summary>
        /// Converted to bool; off by default.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool DVDFill4GB
        {
            get { return (bool)this["DVDFill4GB"]; }
        }

        /// <summary>
        /// Converted to bool; on by default.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("True")]
        public bool DVDEnableDVDVideoBurning
        {
            get { return (bool)this["DVDEnableDVDVideoBurning"]; }
        }

        /// <summary>
        /// Converted to bool; on by default.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("True")]
        public bool DVDAutoEject
        {
            get { return (bool)this["DVDAutoEject"]; }
        }

        /// <summary>
        /// Read as an int; the default is 16.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("16")]
        public int DVDMaxWriteSpeed
        {
            get { return (int)this["DVDMaxWriteSpeed"]; }
        }

        /// <summary>
        /// The default of 600, counted in seconds as the name says, is ten minutes.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("600")]
        public int DVDVolumeCalcTimeoutSec
        {
            get { return (int)this["DVDVolumeCalcTimeoutSec"]; }
        }

        /// <summary>
        /// The default of 1800, counted in seconds as the name says, is thirty minutes.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("1800")]
        public int DVDAuthorTitleTimeoutSec
        {
            get { return (int)this["DVDAuthorTitleTimeoutSec"]; }
        }

        /// <summary>
        /// The default of 300, counted in seconds as the name says, is five minutes.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("300")]
        public int DVDAuthorTOCTimeoutSec
        {
            get { return (int)this["DVDAuthorTOCTimeoutSec"]; }
        }

        /// <summary>
        /// Read as an int; the default is 10.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("10")]
        public int DVDVolumeOverlapSec
        {
            get { return (int)this["DVDVolumeOverlapSec"]; }
        }

        /// <summary>
        /// Read as an int; the default is 100.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("100")]
        public int DVDCushionMB
        {
            get { return (int)this["DVDCushionMB"]; }
        }

        /// <summary>
        /// The default names the Quick member of DVDBurnVerificationLevels.
        /// </summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("Quick")]
        public CalneVo.Interview.DVD.DVDBurnVerificationLevels DVDBurnVerificationLevel
        {
            get { return (CalneVo.Interview.DVD.DVDBurnVerificationLevels)this["DVDBurnVerificationLevel"]; }
        }

        /// <summary>
        /// The only user-scoped setting here, and so the only one with a setter. Its value is
        /// stored for each Windows user rather than for the application.
        /// </summary>
        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string RecordingFileDir
        {
            get { return (string)this["RecordingFileDir"]; }
            // Assigning changes only the in-memory value; it is written to the user's settings
            // file only when Save is called on the instance.
            set { this["RecordingFileDir"] = value; }
        }
    }
}
