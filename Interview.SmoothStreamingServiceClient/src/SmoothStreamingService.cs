/*
 * Serves as the base for publishing point clients. It keeps the server's base address and the
 * directory of .isml files, and derives file paths, management URIs and playback URIs from them.
 * Derived classes implement the operations on a point: create, compare, start, stop, shut down,
 * delete and check existence. Each operation is keyed by the point's name without the .isml
 * extension.
 */
using System;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Xml.Serialization;
using System.IO;
using Common.Logging;

namespace Interview.SmoothStreamingServiceClient
{
    public abstract class SmoothStreamingService
    {
        protected ILog logger;

        public SmoothStreamingService(string baseAddress, string basePath)
        {
            BaseAddress = baseAddress;
            BasePath = basePath;
            // The logger is named after this base type, so derived classes log under it too.
            this.logger = LogManager.GetLogger(typeof(SmoothStreamingService));
        }

        public string BaseAddress
        {
            get;
            private set;
        }

        public string BasePath
        {
            get;
            private set;
        }

        protected string MakePublishingPointPath(string publishingPointName)
        {
            return MakePublishingPointPath(publishingPointName, BasePath);
        }

        /// <summary>
        /// A "/" is added when the directory does not already end in one, e.g. "live" gives
        /// "live/x.isml", and "a/b" gives "a/b/x.isml".
        /// </summary>
        protected static string MakePublishingPointPath(string publishingPointName, string publishingPointDir)
        {
            var fileName = "";
            if (!String.IsNullOrEmpty(publishingPointDir))
            {
                fileName = publishingPointDir;
                // An empty or null directory yields just the name plus .isml, for example x.isml.
                if (publishingPointDir.LastIndexOf('/') != publishingPointDir.Length - 1)
                {
                    fileName += "/";
                }
            }
            fileName = fileName + publishingPointName + ".isml";
            return fileName;
        }

        protected Uri MakePublishingPointUri(Uri baseAddress, string publishingPointName, string endpoint)
        {
            string ppName = MakePublishingPointPath(publishingPointName, BasePath);
            string path = String.Format("{0}/{1}", ppName, endpoint);

            // The path resolves relative to baseAddress, so unless baseAddress ends in a slash,
            // its last segment is replaced by the path.
            return new Uri(baseAddress, path);
        }

        public string GetClientUri(string pubPointName)
        {
            string ppName = this.MakePublishingPointPath(pubPointName);
            // Points at the HLS manifest under the point's path, for example
            // live/x.isml/Manifest(format=m3u8-aapl).m3u8, resolved against BaseAddress in the
            // same relative way.
            return new Uri(new Uri(this.BaseAddress), String.Format("{0}/Manifest(format=m3u8-aapl).m3u8", ppName)).ToString();
        }

        public string GetPublishingUri(string pubPointName)
        {
            string ppName = this.MakePublishingPointPath(pubPointName);
            return new Uri(new Uri(this.BaseAddress), ppName).ToString();
        }

        private string MakeVodClientBaseUri(String ppName, String eventId)
        {
            var uri = new UriBuilder(this.BaseAddress);
            // The builder's path is replaced outright, so any path in BaseAddress is dropped.
            // BasePath live, event e1 and name p give live/e1/Segment001/p.
            uri.Path = String.Format("{0}/{1}/Segment001/{2}", this.BasePath, eventId, ppName);
            return uri.ToString();
        }

        public string MakeVodSSClientUri(String ppName, String eventId)
        {
            return this.MakeVodClientBaseUri(ppName, eventId) + ".ism/Manifest";
        }

        public string MakeVodHlsClientUri(String ppName, String eventId)
        {
            // Appends to that base, so name p ends in
            // p-m3u8-aapl.ism/Manifest(format=m3u8-aapl).m3u8.
            return this.MakeVodClientBaseUri(ppName, eventId) + "-m3u8-aapl.ism/Manifest(format=m3u8-aapl).m3u8";
        }

        public abstract void DeletePublishingPoint(string publishingPointName);

        public abstract void ShutdownPublishingPoint(string publishingPointName);

        public abstract void StopPublishingPoint(string publishingPointName);

        public abstract void StartPublishingPoint(string publishingPointName);

        public abstract bool PublishingPointExists(string publishingPointName);

        public abstract bool CreatePublishingPoint(PublishingPointConfig cfg);

        public abstract bool PublishingPointDifferent(PublishingPointConfig cfg);        
    }
}
