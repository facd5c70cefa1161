/*
 * Runs the publishing point operations against a local IIS server through
 * Microsoft.Web.Administration. The constructor finds the site and physical directory whose
 * binding matches BaseAddress. Creation, comparison and deletion then work on the .isml file in
 * that directory. Start, stop, shutdown and existence checks instead query the live streaming
 * configuration section for the site's listed points and call methods on the match. siteName and
 * physicalPathBase are set only by that lookup, so a failed match throws from the constructor and
 * no instance is produced.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Web.Administration;

namespace Interview.SmoothStreamingServiceClient
{
    public class SmoothStreamingServiceIIS : SmoothStreamingService
    {
        /// <summary>
        /// InitSiteInfo writes both fields once, and every later operation reads them.
        /// </summary>
        private string siteName;
        private string physicalPathBase;

        public SmoothStreamingServiceIIS(string baseAddress, string basePath)
            : base(baseAddress, basePath)
        {
            this.InitSiteInfo();
        }

        private void InitSiteInfo()
        {
            // Opens the configuration of this machine, named in lower case, and tries every site,
            // application and http or https binding in turn until one matches.
            using (ServerManager sm = ServerManager.OpenRemote(Environment.MachineName.ToLower()))
            {
                foreach (Site site in sm.Sites)
                {
                    foreach (Microsoft.Web.Administration.Application app in site.Applications)
                    {
                        foreach (Binding b in site.Bindings)
                        {
                            if (b.Protocol == "http" || b.Protocol == "https")
                            {
                                string fqn = Dns.GetHostEntry(Environment.MachineName).HostName;
                                string baseUri = String.Format("{0}://{1}:{2}{3}", b.Protocol, fqn, b.EndPoint.Port, app.Path.TrimEnd('/'));

                                // Both sides lose trailing slashes and case before the comparison,
                                // and the first match wins.
                                if (baseUri.ToLower() == this.BaseAddress.TrimEnd('/').ToLower())
                                {
                                    this.siteName = site.Name;
                                    // The virtual directory is looked up as / plus BasePath, so
                                    // BasePath live needs a virtual directory /live in the
                                    // matching application.
                                    this.physicalPathBase = app.VirtualDirectories["/" + this.BasePath].PhysicalPath;
                                    return;                                    
                                }
                            }
                        }
                    }
                }
            }

            // Reached only when no binding matched, and this plain Exception escapes the
            // constructor.
            throw new Exception(String.Format("Could not get site info for base address: {0}", BaseAddress));
        }

        /// <summary>
        /// These are the names of the configuration section, of the method that lists publishing
        /// points, and of the attributes set on its input or read from its output.
        /// </summary>
        private static readonly string LIVESTREAMINGSECTION = "system.webServer/media/liveStreaming";
        private static readonly string METHODGETPUBPOINTS = "GetPublishingPoints";
        private static readonly string ATTR_SITENAME = "siteName";
        private static readonly string ATTR_VIRTUALPATH = "virtualPath";
        private static readonly string ATTR_NAME = "name";
        private static readonly string ATTR_ARCHIVES = "archives";
        private static readonly string ATTR_FRAGMENTS = "fragments";
        private static readonly string ATTR_STREAMS = "streams";
        private static readonly string ATTR_STATE = "state";

        #region SmoothStreamingService Members

        public override bool CreatePublishingPoint(PublishingPointConfig cfg)
        {
            // Builds the .isml SMIL body as name and content meta pairs and writes it to the
            // point's file in the site directory. Nothing is sent to the server here.
            var body = new PublishingPointISML.smil();

            body.head = new System.Collections.ArrayList();

            body.head.Add(new PublishingPointISML.smilMeta() { name = "title", content = cfg.publishingPointName });
            body.head.Add(new PublishingPointISML.smilMeta() { name = "module", content = "liveSmoothStreaming" });
            body.head.Add(new PublishingPointISML.smilMeta() { name = "sourceType", content = "Push" });

            // Archives is added to the publishing mode only when archiving is on, and only then is
            // archivePath written. PublishingPointDifferent relies on this when it reads the
            // entries back.
            if (cfg.archive)
            {
                body.head.Add(new PublishingPointISML.smilMeta() { name = "publishing", content = "Fragments;Archives" });
                body.head.Add(new PublishingPointISML.smilMeta() { name = "archivePath", content = cfg.archiveBasePath });
            }
            else
            {
                body.head.Add(new PublishingPointISML.smilMeta() { name = "publishing", content = "Fragments" });
            }

            body.head.Add(new PublishingPointISML.smilMeta() { name = "estimatedTime", content = "0" });
            body.head.Add(new PublishingPointISML.smilMeta() { name = "lookaheadChunks", content = cfg.lookaheadFrags.ToString() });
            // Converts the window from minutes to seconds, so 5 minutes is stored as 300.
            body.head.Add(new PublishingPointISML.smilMeta() { name = "manifestWindowLength", content = (cfg.dvrWindowMin * 60).ToString() });
            body.head.Add(new PublishingPointISML.smilMeta() { name = "startOnFirstRequest", content = "True" });
            body.head.Add(new PublishingPointISML.smilMeta() { name = "formats", content = "m3u8-aapl" } );
            body.head.Add(new PublishingPointISML.smilMeta() { name = "useEventIdInArchivePath", content = "True" });
            body.head.Add(new PublishingPointISML.smilMeta() { name = "restartOnEncoderReconnect", content = "True" });
            body.head.Add(new PublishingPointISML.smilMeta() { name = "clientManifestVersion", content = "20" });
            // Converts kilobits to bits per second, so 1600 is stored as 1600000.
            body.head.Add(new PublishingPointISML.smilMeta() { name = "m3u8-aapl-maxbitrate", content = (cfg.hlsMaxBitrateKbps*1000).ToString() } );
            body.head.Add(new PublishingPointISML.smilMeta() { name = "m3u8-aapl-segmentlength", content = cfg.hlsSegmentDurationSec.ToString() } );

            var fn = MakePublishingPointPhysicalPath(cfg.publishingPointName);

            System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(typeof(PublishingPointISML.smil));
            // FileMode.Create replaces any existing file of that name, so calling this again
            // rewrites the point's settings.
            using (Stream s = new FileStream(fn, FileMode.Create))
            {
                x.Serialize(s, body);
            }
            
            // Returns true whenever the write succeeds. Failures surface as exceptions from the
            // serializer or the file system.
            return true;
        }

        public override bool PublishingPointDifferent(PublishingPointConfig cfg)
        {
            // Reads the point's .isml file and returns true at the first setting that differs from
            // cfg. Title, module, formats and the other fixed entries are not compared.
            try
            {
                var fn = MakePublishingPointPhysicalPath(cfg.publishingPointName);

                System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(typeof(PublishingPointISML.smil));
                StreamReader sr = new StreamReader(fn);
                PublishingPointISML.smil body = (PublishingPointISML.smil)x.Deserialize(sr);

                sr.Close();

                // for now we only return true if the head info is different.

                if ( (cfg.archive != 
                        (body.head.OfType<PublishingPointISML.smilMeta>().Where(i => i.name == "publishing").FirstOrDefault().content.Contains("Archives"))) )
                    return true;

                // The archive path is compared only while archiving is on, matching
                // CreatePublishingPoint, which writes it only then.
                if ((cfg.archive == true) && (cfg.archiveBasePath != body.head.OfType<PublishingPointISML.smilMeta>()
                                                                .Where(i => i.name == "archivePath")
                                                                .FirstOrDefault()
                                                                .content)
                    )
                    return true;

                // Integer division turns the stored seconds back into minutes, so 300 and 330 both
                // read as 5 and a difference under a minute is not reported.
                if ( cfg.dvrWindowMin != 
                        Convert.ToInt32(body.head.OfType<PublishingPointISML.smilMeta>()
                                                .Where(i => i.name == "manifestWindowLength")
                                                .FirstOrDefault()
                                                .content)/60
                   )
                    return true;

                if (cfg.lookaheadFrags !=
                        Convert.ToInt32(body.head.OfType<PublishingPointISML.smilMeta>()
                                                .Where(i => i.name == "lookaheadChunks")
                                                .FirstOrDefault()
                                                .content)
                   )
                    return true;

                // Likewise, 1600000 and 1600999 both read as 1600 kilobits.
                if (cfg.hlsMaxBitrateKbps !=
                        Convert.ToInt32(body.head.OfType<PublishingPointISML.smilMeta>()
                                                .Where(i => i.name == "m3u8-aapl-maxbitrate")
                                                .FirstOrDefault()
                                                .content)/1000
                   )
                    return true;

                if (cfg.hlsSegmentDurationSec !=
                        Convert.ToInt32(body.head.OfType<PublishingPointISML.smilMeta>()
                                                .Where(i => i.name == "m3u8-aapl-segmentlength")
                                                .FirstOrDefault()
                                                .content)
                   )
                    return true;
            }
            catch
            {
                // Any failure counts as different: a missing file, an absent meta entry for which
                // FirstOrDefault yields null, or content that is not an integer.
                return true;
            }

            return false;
        }

        private string MakePublishingPointPhysicalPath(string publishingPointName)
        {
            // Relies on physicalPathBase from the constructor, and appends .isml to match the
            // names the server lists.
            return Path.Combine(physicalPathBase, publishingPointName + ".isml");
        }

        public override void DeletePublishingPoint(string publishingPointName)
        {
            try
            {
                // Only the file is removed; the call neither stops nor shuts down a running point.
                // Any exception is discarded, so the caller cannot tell whether the delete
                // happened.
                File.Delete(MakePublishingPointPhysicalPath(publishingPointName));
            }
            catch (Exception e)
            {
            }
        }

        public override void ShutdownPublishingPoint(string publishingPointName)
        {
            // A false result means no listed point had that name. Errors inside the command arrive
            // already wrapped, so only the not-found case becomes an exception here.
            if (!DoPublishingPointCommand(publishingPointName, PublishingPointCommand.Shutdown))
                throw new PublishingPointNotFoundException(String.Format("Publishing point '{0}' not found", publishingPointName));
        }

        public override void StartPublishingPoint(string publishingPointName)
        {
            if (!DoPublishingPointCommand(publishingPointName, PublishingPointCommand.Start))
                throw new PublishingPointNotFoundException(String.Format("Publishing point '{0}' not found", publishingPointName));
        }


        public override void StopPublishingPoint(string publishingPointName)
        {
            if (!DoPublishingPointCommand(publishingPointName, PublishingPointCommand.Stop))
                throw new PublishingPointNotFoundException(String.Format("Publishing point '{0}' not found", publishingPointName));
        }

        /// <summary>
        /// cmd.ToString() passes the member names as management method names, so renaming a member
        /// changes which method is invoked.
        /// </summary>
        public enum PublishingPointCommand { Start, Stop, Shutdown };

        /// <summary>
        /// Returns true only when a point named publishingPointName + ".isml" was found and its
        /// method ran, false when no such point is listed; an error reaches the caller wrapped in
        /// a SmoothStreamingServiceClientException.
        /// </summary>
        private bool DoPublishingPointCommand(string publishingPointName, PublishingPointCommand cmd)
        {
            try
            {
                // Opens the local server configuration directly, whereas InitSiteInfo opens it by
                // machine name.
                using (ServerManager sm = new ServerManager())
                {
                    Site site = sm.Sites[this.siteName];
                    // Only the site's first application is used; its name attribute plus / and
                    // BasePath form the virtual path that is queried.
                    var app = site.Applications[0];

                    var lscElement = site.GetWebConfiguration().GetSection(LIVESTREAMINGSECTION);
                    var methGetPubPoints = lscElement.Methods[METHODGETPUBPOINTS];
                    var instGetPubPoints = methGetPubPoints.CreateInstance();

                    instGetPubPoints.Input[ATTR_SITENAME] = site.Name;
                    instGetPubPoints.Input[ATTR_VIRTUALPATH] = app.Attributes[ATTR_NAME] + "/" + this.BasePath;

                    instGetPubPoints.Execute();

                    foreach (var ppElement in instGetPubPoints.Output.GetCollection().GetCollection())
                    {
                        // Names are compared exactly, including case, against the name plus .isml.
                        // The first match runs the command and ends the search.
                        if ((ppElement.Attributes[ATTR_NAME].Value.ToString().Equals(publishingPointName + ".isml")))
                        {
                            var methElement = ppElement.Methods[cmd.ToString()];
                            var instElement = methElement.CreateInstance();
                            instElement.Execute();
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure, including a missing site or method, is wrapped with the command
                // and the point name, and the inner exception keeps the cause.
                throw new SmoothStreamingServiceClientException(String.Format("Publishing point command {0} failed for '{1}'", cmd, publishingPointName), e);
            }

            return false;
        }

        /// <summary>
        /// Runs the same listing query as DoPublishingPointCommand but without its try, so failures
        /// propagate unwrapped. It reports whether the server lists the point, not whether the
        /// .isml file exists.
        /// </summary>
        public override bool 
            PublishingPointExists(string publishingPointName)
        {

            using (ServerManager sm = new ServerManager())
            {
                Site site = sm.Sites[this.siteName];
                var app = site.Applications[0];

                var lscElement = site.GetWebConfiguration().GetSection(LIVESTREAMINGSECTION);
                var methGetPubPoints = lscElement.Methods[METHODGETPUBPOINTS];
                var instGetPubPoints = methGetPubPoints.CreateInstance();

                instGetPubPoints.Input[ATTR_SITENAME] = site.Name;
                instGetPubPoints.Input[ATTR_VIRTUALPATH] = app.Attributes[ATTR_NAME] + "/" + this.BasePath;

                instGetPubPoints.Execute();

                foreach (var ppElement in instGetPubPoints.Output.GetCollection().GetCollection())
                {
                    if ((ppElement.Attributes[ATTR_NAME].Value.ToString().Equals(publishingPointName + ".isml")))
                    {
                        return true;
                    }
                }
            }


            return false;
        }

        #endregion
    }
}
