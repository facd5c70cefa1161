/*
 * Describes a publishing point's settings as XML for XmlSerializer, and every root uses the
 * element name SmoothStreaming in one management namespace. PublishingPoint wraps
 * PublishingPointSettings, which nests archive, client connection, server connection and module
 * objects, each given defaults by its constructor. Durations are held as TimeSpan and reach the
 * XML through string properties that XmlConvert turns into ISO 8601 duration text and back.
 * XmlSerializer calls the ShouldSerialize methods by name, and they leave out an element while its
 * value is zero or its section is disabled.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace Interview.SmoothStreamingServiceClient
{
    [XmlRoot(ElementName = "SmoothStreaming", Namespace = "http://schemas.microsoft.com/iis/media/2011/03/streaming/management")]
    public class PublishingPoint
    {
        /// <summary>
        /// PublishingUri and ClientUri are kept out of the XML, so they are lost on a serialize and
        /// deserialize round trip.
        /// </summary>
        [XmlIgnore]
        public string PublishingUri { get; set; }

        [XmlIgnore]
        public string ClientUri { get; set; }

        /// <summary>
        /// The constructor sets this, so a new point already carries the default settings below.
        /// </summary>
        [XmlElement]
        public PublishingPointSettings Settings;

        public PublishingPoint()
        {
            Settings = new PublishingPointSettings();
        }
    }

    [XmlRoot(ElementName = "SmoothStreaming", Namespace = "http://schemas.microsoft.com/iis/media/2011/03/streaming/management")]
    public class PublishingPointSettings
    {
        [XmlElement]
        public string Title { get; set; }

        [XmlElement]
        public string SourceType { get; set; }

        /// <summary>
        /// Only this string form is serialized, so a TimeSpan of 90 seconds is written as PT1M30S.
        /// Reading text that XmlConvert cannot parse throws from the setter.
        /// </summary>
        [XmlElement("EstimatedDuration", DataType = "duration")]
        public string XmlEstimatedDuration
        {
            get
            {
                return XmlConvert.ToString(EstimatedDuration);
            }
            set
            {
                EstimatedDuration = XmlConvert.ToTimeSpan(value);
            }
        }

        /// <summary>
        /// XmlSerializer omits EstimatedDuration while it is zero. Zero is also what a point holds
        /// after reading XML that has no such element.
        /// </summary>
        public bool ShouldSerializeXmlEstimatedDuration()
        {
            return EstimatedDuration != default(TimeSpan);
        }

        [XmlIgnore]
        public TimeSpan EstimatedDuration { get; set; }

        [XmlElement]
        public bool AutoStart { get; set; }

        [XmlElement]
        public bool AutoRestartOnEncoderReconnect { get; set; }

        [XmlElement]
        public int LookAheadChunks { get; set; }

        [XmlElement]
        public PublishingPointArchiveSetting Archive { get; set; }

        [XmlElement]
        public PublishingPointClientConnectionsSetting ClientConnections { get; set; }

        [XmlElement]
        public PublishingPointServerConnectionsSetting ServerConnections { get; set; }

        [XmlElement(ElementName = "Modules")]
        public PublishingPointModulesCollection Modules { get; set; }

        /// <summary>
        /// Archive and Modules are left null, so their elements are not written until a caller
        /// assigns them.
        /// </summary>
        public PublishingPointSettings()
        {
            Title = "";
            SourceType = "Push";
            AutoStart = false;
            AutoRestartOnEncoderReconnect = false;
            LookAheadChunks = 2;
            ClientConnections = new PublishingPointClientConnectionsSetting();
            ServerConnections = new PublishingPointServerConnectionsSetting();
        }
    }

    public class PublishingPointArchiveSetting
    {
        [XmlAttribute]
        public bool enabled { get; set; }

        [XmlElement]
        public PublishingPointArchivePathSetting Path { get; set; }

        public PublishingPointArchiveSetting()
        {
            enabled = false;
        }
    }

    public class PublishingPointArchivePathSetting
    {
        [XmlAttribute]
        public bool useEventIdOnPath { get; set; }

        /// <summary>
        /// XmlText makes the path the element's text content, next to the useEventIdOnPath
        /// attribute.
        /// </summary>
        [XmlText]
        public string Path { get; set; }

        public PublishingPointArchivePathSetting()
        {
            useEventIdOnPath = false;
        }
    }

    public class PublishingPointClientConnectionsSetting
    {
        [XmlAttribute]
        public bool enabled { get; set; }

        [XmlElement("WindowLength", DataType = "duration")]
        public string XmlWindowLength
        {
            get
            {
                return XmlConvert.ToString(windowLength);
            }
            set
            {
                windowLength = XmlConvert.ToTimeSpan(value);
            }
        }

        /// <summary>
        /// WindowLength is written only while enabled is true, which the constructor sets by
        /// default.
        /// </summary>
        public bool ShouldSerializeXmlWindowLength()
        {
            return enabled;
        }

        [XmlIgnore]
        public TimeSpan WindowLength 
        { 
            get
            {
                return windowLength;
            }
            set
            {
                windowLength = value;
            }
        }

        [XmlElement]
        public string ClientManifestVersion { get; set; }

        /// <summary>
        /// This one field backs both WindowLength and XmlWindowLength, so each view sees the
        /// other's writes.
        /// </summary>
        private TimeSpan windowLength;

        public PublishingPointClientConnectionsSetting()
        {
            enabled = true;
            ClientManifestVersion = "2.0";
        }
    }

    public class PublishingPointServerConnectionsSetting
    {
        [XmlAttribute(AttributeName="enabled")]
        public bool Enabled { get; set; }

        [XmlElement]
        public bool SendEndOfStreamOnStop { get; set; }

        /// <summary>
        /// SendEndOfStreamOnStop is written only while Enabled is true. Enabled defaults to false,
        /// so a new object leaves the element out.
        /// </summary>
        public bool ShouldSerializeSendEndOfStreamOnStop()
        {
            return Enabled;
        }

        public PublishingPointServerConnectionsSetting()
        {
            Enabled = false;
            SendEndOfStreamOnStop = true;
        }
    }

    public class PublishingPointModulesCollection
    {
        /// <summary>
        /// Each module becomes a Module element directly under Modules, with no extra wrapper for
        /// the list.
        /// </summary>
        [XmlElement("Module")]
        public List<PublishingPointModule> Modules { get; set; }

        public PublishingPointModulesCollection()
        {
            Modules = new List<PublishingPointModule>();
        }
    }

    public class PublishingPointModule
    {
        [XmlAttribute]
        public string id { get; set; }

        [XmlAttribute]
        public string type { get; set; }

        [XmlAttribute]
        public string name { get; set; }

        [XmlElement]
        public PublishingPointHLSModule HLS { get; set; }

        public PublishingPointModule() { }
    }

    public class PublishingPointHLSModule
    {
        /// <summary>
        /// This is kept as duration text rather than a TimeSpan; the default PT10S means ten
        /// seconds.
        /// </summary>
        [XmlElement]
        public string SegmentLength { get; set; }

        [XmlElement]
        public int MaxBitRate { get; set; }

        public PublishingPointHLSModule()
        {
            SegmentLength = "PT10S";
            MaxBitRate = 1600000;
        }
    }
}
