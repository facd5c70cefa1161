/*
 * Creates, queries, changes the state of and deletes Smooth Streaming publishing points through a
 * REST management interface that exchanges Atom entries. Each request wraps an XML-serialized
 * payload in an Atom 1.0 entry via CreateRequestContent, which checks it against an embedded
 * schema before anything is sent. Each response is an Atom entry whose XML content is deserialized
 * back into the same types. All calls share one HttpClient built in the constructor and block on
 * its async methods with .Result. Non-success responses go to HandleErrorResponse, which turns the
 * server's XML error codes into client exceptions.
 */
using Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Net.Http;
using System.Net;
using System.ServiceModel.Syndication;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;

namespace Interview.SmoothStreamingServiceClient
{
    public class SmoothStreamingServiceREST : SmoothStreamingService
    {
        /// <summary>
        /// ErrorCode values read from PublishingPointError responses are compared with these:
        /// CreatePublishingPoint singles out PUBLISHING_POINT_ALREADY_EXISTS, and
        /// HandleErrorResponse maps INVALID_XML, INVALID_DATA and INVALID_SCHEMA to
        /// PublishingPointCorruptedException.
        /// </summary>
        public class ErrorCodes
        {
            public static readonly uint MPE_MGMT_METHOD_NOT_ALLOWED = 0x80880020;
            public static readonly uint MPE_MGMT_CONTENT_TYPE_NOT_SUPPORTED = 0x80880021;
            public static readonly uint MPE_MGMT_AUTHENTICATION_IS_REQUIRED = 0x80880022;
            public static readonly uint MPE_MGMT_ACCESS_DENIED = 0x80880023;
            public static readonly uint MPE_MGMT_INVALID_SCHEMA = 0x80880024;
            public static readonly uint MPE_MGMT_INVALID_XML = 0x80880025;
            public static readonly uint MPE_MGMT_INVALID_DATA = 0x80880026;
            public static readonly uint MPE_MGMT_STATE_TRANSITION_NOT_SUPPORTED = 0x80880027;
            public static readonly uint MPE_MGMT_STATE_TRANSITION_INVALID = 0x80880028;
            public static readonly uint MPE_MGMT_PUBLISHING_POINT_IN_USE = 0x80880029;
            public static readonly uint MPE_MGMT_PUBLISHING_POINT_LOCKED = 0x8088002A;
            public static readonly uint MPE_MGMT_PUBLISHING_POINT_ALREADY_EXISTS = 0x8088002B;
            public static readonly uint MPE_MGMT_SLUG_HEADER_REQUIRED = 0x8088002C;
            public static readonly uint MPE_MGMT_SLUG_HEADER_INVALID = 0x8088002D;
            public static readonly uint MPE_MGMT_PUBLISHING_POINT_NOT_FOUND = 0x8088002E;
            public static readonly uint MPE_MGMT_PUBLISHING_POINT_NOT_STARTED = 0x8088002F;
        };

        /// <summary>
        /// Shared by every request. Several methods clear its DefaultRequestHeaders before sending,
        /// so a default header set on it does not survive those calls.
        /// </summary>
        HttpClient client;

        /// <summary>
        /// Relative to the client's BaseAddress; creation POSTs here, while every other operation
        /// uses a per-point URI from MakePublishingPointUri.
        /// </summary>
        private readonly string createUri = "services/smoothstreaming/publishingpoints.isml/settings";
        /// <summary>
        /// Every XmlSerializer in this class takes this as its default namespace, so payloads
        /// written and responses read share the same XML namespace.
        /// </summary>
        private readonly string schemaUri = "http://schemas.microsoft.com/iis/media/2011/03/streaming/management";

        public SmoothStreamingServiceREST(string baseAddress, string basePath) : base( baseAddress, basePath)
        {
            // DefaultCredentials are the credentials of the running process's security context, so
            // the server authenticates as the process identity.
            HttpClientHandler cliHandler = new WebRequestHandler { Credentials = CredentialCache.DefaultCredentials };

            client = new HttpClient(cliHandler);
            client.BaseAddress = new Uri(baseAddress);

            // ServicePointManager is static, so this is process-wide: POST and PUT bodies are sent
            // at once instead of waiting for a 100 Continue reply first.
            System.Net.ServicePointManager.Expect100Continue = false;
        }

        /// <summary>
        /// Returns true only when the server answers 201 Created; every other status ends in an
        /// exception, so false is never returned.
        /// </summary>
        public override bool CreatePublishingPoint(PublishingPointConfig cfg)
        {
            string ppPath = MakePublishingPointPath(cfg.publishingPointName);

            /*
             * create publishing point
             */
            PublishingPoint pp = null;
            PublishingPointModulesCollection modules = new PublishingPointModulesCollection();

            // The HLS sink module. For example, hlsSegmentDurationSec 10 gives the ISO 8601
            // duration "PT10S", and hlsMaxBitrateKbps 3000 gives MaxBitRate 3000000 bits per
            // second.
            PublishingPointModule hls = new PublishingPointModule
            {
                id = "hls",
                name = "HTTP Live Streaming",
                type = "sink",
                HLS = new PublishingPointHLSModule
                {
                    SegmentLength = "PT" + cfg.hlsSegmentDurationSec.ToString() + "S",
                    MaxBitRate = cfg.hlsMaxBitrateKbps * 1000
                }
            };
            modules.Modules.Add(hls);
            // Archive is set only when cfg.archive is true; otherwise it stays null and no archive
            // settings are requested.
            PublishingPointSettings settings = new PublishingPointSettings
            { 
                Title = cfg.publishingPointName, // make Publishing Point Name the same as PP title
                AutoStart = true,
                LookAheadChunks = cfg.lookaheadFrags,
                AutoRestartOnEncoderReconnect = true,
                Modules = modules,
                Archive = (cfg.archive) ? new PublishingPointArchiveSetting
                    {
                        enabled = true,
                        Path = new PublishingPointArchivePathSetting
                        {
                            Path = cfg.archiveBasePath,
                            useEventIdOnPath = true
                        }
                    } : null
            };
            // The DVR window is given in minutes; dvrWindowMin 120 yields a TimeSpan of 2 hours.
            settings.ClientConnections.WindowLength = new TimeSpan(0, cfg.dvrWindowMin, 0);
            pp = new PublishingPoint { Settings = settings };

            logger.DebugFormat("Creating publishing point '{0}' at {1}", cfg.publishingPointName, ppPath);

            // Atom envelope for the payload: a fresh Guid as entry id on each call, with the point
            // name as title.
            SyndicationItem atom = new SyndicationItem()
            {
                Id = Guid.NewGuid().ToString(),
                Title = new TextSyndicationContent(cfg.publishingPointName, TextSyndicationContentKind.Plaintext),
                LastUpdatedTime = DateTime.Now
            };

            // Serializes and schema-validates the settings; invalid content throws
            // ApplicationException here, before any request is sent.
            HttpContent content = CreateRequestContent<PublishingPoint>(atom, pp);
            SyndicationItem atomResponse = null;
            string slug = ppPath;
            HttpRequestMessage request = new HttpRequestMessage
            {
                RequestUri = new Uri(client.BaseAddress, createUri),
                Content = content,
                Method = HttpMethod.Post,
            };
            // The Slug header carries the point's path, which the server uses to name the new
            // resource.
            request.Headers.Add("Slug", slug);

            logger.DebugFormat("Sending request: {0}", request.ToString());
            // StringContent is buffered, so reading it for the log does not consume what SendAsync
            // sends next.
            logger.DebugFormat("Request content: {0}", content.ReadAsStringAsync().Result);

            // Blocks on the send; transport failures surface wrapped in an AggregateException.
            HttpResponseMessage response = client.SendAsync(request).Result;
            logger.DebugFormat("Response: {0}", response.ToString());

            if (response.StatusCode != HttpStatusCode.Created)
            {
                /*
                 * Handle error creating PP
                 * error response will be a serialized instance of PublishingPointError
                 */
                logger.DebugFormat("response content type: {0}", response.Content.Headers.ContentType.MediaType);
                if (response.Content.Headers.ContentType.MediaType  == "application/xml")
                {
                    PublishingPointError ppErr = GetErrorResponseAsync(response).Result;

                    logger.DebugFormat("Error response: {0}", ppErr.Error.ToString());
                    // A duplicate name becomes a distinct exception that carries the requested
                    // configuration, so callers can tell it apart from other failures.
                    if (ppErr.Error.ErrorCode == (uint)ErrorCodes.MPE_MGMT_PUBLISHING_POINT_ALREADY_EXISTS)
                    {
                        throw (new PublishingPointExistsException { PublishingPoint = pp });
                    }
                    else
                    {
                        throw(new SmoothStreamingServiceClientException( 
                            String.Format("Error creating publishing point: {0}", ppErr.Error.ErrorMessage)));
                    }
                }
                else
                {
                    // HandleErrorResponse throws on both of its branches, so control never reaches
                    // the response parsing below after an error.
                    HandleErrorResponse(response);
                }
            }

            /*
             * Deserialise response to get PP schema
             */

            using (XmlReader reader = XmlReader.Create(response.Content.ReadAsStreamAsync().Result))
            {
                atomResponse = SyndicationItem.Load(reader);
            }
            XmlSerializer ppSerializer = new XmlSerializer(typeof(PublishingPoint), schemaUri);
            // Reads the server's view of the created point from the entry's XML content; content
            // that is not XmlSyndicationContent fails at this cast.
            PublishingPoint pppResponse = ((XmlSyndicationContent)(atomResponse.Content)).ReadContent<PublishingPoint>(ppSerializer);

            return true;
        }

        public override bool PublishingPointDifferent( PublishingPointConfig cfg)
        {
            // Throws unconditionally.
            throw new NotImplementedException("SmoothStreamingServiceREST::GetPublishingPointConfig() not implemented");

        }

        /// <summary>
        /// ConfigureAwait(false) keeps the continuation off any captured synchronization context,
        /// so callers blocking on .Result do not wait on a context they themselves hold.
        /// </summary>
        static async Task<PublishingPointError> GetErrorResponseAsync(HttpResponseMessage response)
        {
            var formatter = new XmlMediaTypeFormatter();
            formatter.UseXmlSerializer = true;
            return await response.Content.ReadAsAsync<PublishingPointError>(
                                new List<MediaTypeFormatter>() { 
                                    formatter
                }).ConfigureAwait(false);

        }

        /// <summary>
        /// Re-reads the serialized payload through a schema-validating reader. Each validation
        /// error is logged and clears the flag, and one exception is thrown only after the whole
        /// document has been read.
        /// </summary>
        private void ValidateContent(XmlSyndicationContent c, XmlSerializer serializer)
        {
            bool validationPass = true;
            using (XmlReader cReader = c.GetReaderAtContent())
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ValidationType = ValidationType.Schema;
                settings.ValidationEventHandler += delegate(object sender, System.Xml.Schema.ValidationEventArgs e)
                {
                    logger.Debug(e.Message);
                    validationPass = false;
                };
                // The schema is an embedded resource of this assembly, looked up by its manifest
                // resource name.
                using(Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Interview.SmoothStreamingServiceClient.smoothstreaming.xsd"))
                {
                    using(XmlReader schemaReader= XmlReader.Create(resourceStream))
                    {
                        // A null namespace argument takes the target namespace from the schema
                        // document itself.
                        settings.Schemas.Add(null, schemaReader);
                        // Reading to the end is what drives validation; the loop body is empty
                        // because only the validation events matter.
                        using (XmlReader cRead = XmlReader.Create(cReader, settings))
                        {
                            while (cRead.Read()) ;
                        }
                    }
                }
            }

            if (!validationPass)
            {
                throw new ApplicationException("HTTP POST Request content is invalid");
            }
        }

        /// <summary>
        /// Idles the point first when it exists, then DELETEs its settings resource. The existence
        /// check is needed because UpdatePublishingPointState throws on any non-OK reply.
        /// </summary>
        public override void DeletePublishingPoint(string publishingPointName)
        {
            /*
             * Try to set publishing point state to IDLE, before deleting it
             */
            if (PublishingPointExists(publishingPointName))
                UpdatePublishingPointState(publishingPointName, PublishingPointStates.Idle);

            Uri deleteUri = MakePublishingPointUri(client.BaseAddress, publishingPointName, "settings");

            client.DefaultRequestHeaders.Clear();

            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Delete, deleteUri);
            request.Headers.Clear();

            logger.DebugFormat("Sending request: {0}", request.ToString());

            HttpResponseMessage response = client.SendAsync(request).Result;
            logger.DebugFormat("Reponse: {0}", response.ToString());

            // NotFound counts as success, so deleting a point that is already gone does not throw.
            if ((response.StatusCode != HttpStatusCode.OK) && (response.StatusCode != HttpStatusCode.NotFound))
            {
                HandleErrorResponse(response);
            }
        }

        /// <summary>
        /// Moves a point that is not Idle first to Stopped and then to Idle, as two PUTs in that
        /// order.
        /// </summary>
        public override void ShutdownPublishingPoint(string publishingPointName)
        {
            /*
             * Setting publishing  point state to IDLE, implicitly stops any ongoing ingestion 
             */

            if (QueryPublishingPointState(publishingPointName) != PublishingPointStates.Idle)
            {
                logger.DebugFormat("Setting publishing point '{0}' state to IDLE", publishingPointName);
                UpdatePublishingPointState(publishingPointName, PublishingPointStates.Stopped);
                UpdatePublishingPointState(publishingPointName, PublishingPointStates.Idle);
            }
        }

        public override void StartPublishingPoint(string publishingPointName)
        {
            // Sends a PUT only from a state other than Started, so starting a running point costs
            // a single GET.
            if (QueryPublishingPointState(publishingPointName) != PublishingPointStates.Started)
            {
                logger.DebugFormat("Setting publishing point '{0}' state to STARTED", publishingPointName);
                UpdatePublishingPointState(publishingPointName, PublishingPointStates.Started);
            }
        }

        public override void StopPublishingPoint(string publishingPointName)
        {
            // Only a Started point is stopped; from any other state this does nothing beyond the
            // state query.
            if (QueryPublishingPointState(publishingPointName) == PublishingPointStates.Started)
            {
                logger.DebugFormat("Setting publishing point '{0}' state to STOPPED", publishingPointName);
                UpdatePublishingPointState(publishingPointName, PublishingPointStates.Stopped);
            }
        }

        /// <summary>
        /// Only PublishingPointNotFoundException maps to false; any other error from the settings
        /// query propagates to the caller.
        /// </summary>
        public override bool PublishingPointExists(string publishingPointName)
        {
            try
            {
                PublishingPoint pub = QueryPublishingPointSettings(publishingPointName);
            }
            catch (PublishingPointNotFoundException)
            {
                logger.DebugFormat("Publishing point '{0}' does not exist", publishingPointName);
                return false;
            }

            logger.DebugFormat("Publishing point '{0}' exists", publishingPointName);
            return true;
        }
        /// <summary>
        /// GETs the settings entry and deserializes it, then fills in ClientUri and PublishingUri,
        /// which come from this client's addresses rather than from the response.
        /// </summary>
        public PublishingPoint QueryPublishingPointSettings(string name)
        {
            Uri queryUri = MakePublishingPointUri(client.BaseAddress, name, "settings");
            SyndicationItem atom;

            client.DefaultRequestHeaders.Clear();
            logger.DebugFormat("Sending GET request to : {0}", queryUri.ToString());

            HttpResponseMessage response = client.GetAsync(queryUri).Result;

            logger.DebugFormat("Response: {0}", response.ToString());

            if (response.StatusCode != HttpStatusCode.OK)
            {
                // A 404 gets its own exception type, which PublishingPointExists relies on to
                // answer false.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw(new PublishingPointNotFoundException());
                }
                HandleErrorResponse(response);
            }

            //  deserialise XML
            using (XmlReader reader = XmlReader.Create(response.Content.ReadAsStreamAsync().Result))
            {
                atom = SyndicationItem.Load(reader);
            }

            XmlSyndicationContent atomContent = ((XmlSyndicationContent)(atom.Content));
            XmlSerializer pppSerializer = new XmlSerializer(typeof(PublishingPoint), schemaUri);
            PublishingPoint pub = atomContent.ReadContent<PublishingPoint>(pppSerializer);

            pub.ClientUri = GetClientUri(name);
            string pPath = SmoothStreamingService.MakePublishingPointPath(name, BasePath);

            pub.PublishingUri = (new Uri(new Uri(BaseAddress), pPath)).ToString();

            return pub;
        }

        /// <summary>
        /// GETs the point's "state" resource, which is separate from its settings, and returns the
        /// state value from the entry's XML content.
        /// </summary>
        public PublishingPointStates  QueryPublishingPointState(string ppName)
        {
            Uri queryUri = MakePublishingPointUri(client.BaseAddress, ppName, "state");
            client.DefaultRequestHeaders.Clear();

            logger.DebugFormat("Sending GET request to : {0}", queryUri.ToString());
            HttpResponseMessage response = client.GetAsync(queryUri).Result;

            logger.DebugFormat("Response: {0}", response.ToString());
            if (response.StatusCode != HttpStatusCode.OK)
            {
                HandleErrorResponse(response);
            }

            SyndicationItem atom;
            //  deserialise state XML
            using (XmlReader reader = XmlReader.Create(response.Content.ReadAsStreamAsync().Result))
            {
                atom = SyndicationItem.Load(reader);
            }
            XmlSyndicationContent atomContent = ((XmlSyndicationContent)(atom.Content));
            XmlSerializer pppSerializer = new XmlSerializer(typeof(PublishingPointState), schemaUri);

            return atomContent.ReadContent<PublishingPointState>(pppSerializer).State.Value;
        }

        /// <summary>
        /// PUTs a state entry to the point's "state" resource; only 200 OK counts as success.
        /// Unlike the query methods, it leaves the client's default headers as they are.
        /// </summary>
        public void UpdatePublishingPointState(string publishingPointName, PublishingPointStates value)
        {
            SyndicationItem atom = new SyndicationItem()
            {
                Id = Guid.NewGuid().ToString(),
                Title = new TextSyndicationContent(publishingPointName, TextSyndicationContentKind.Plaintext),
                LastUpdatedTime = DateTime.Now
            };

            HttpContent content = CreateRequestContent<PublishingPointState>(atom, new PublishingPointState(value));
            Uri uri = MakePublishingPointUri(client.BaseAddress, publishingPointName, "state");

            HttpResponseMessage response = client.PutAsync(uri, content).Result;

            if (response.StatusCode != HttpStatusCode.OK)
            {
                HandleErrorResponse(response);
            }
        }

        /// <summary>
        /// Never returns normally. An XML body is parsed as PublishingPointError and mapped by
        /// error code; any other body is logged, and the exception message carries the response's
        /// text form.
        /// </summary>
        private void HandleErrorResponse(HttpResponseMessage response)
        {
            /*
             * Check HTTP content before deserialization - just to be safe
             */
            if (response.Content.Headers.ContentType.MediaType == "application/xml")
            {
                // The content is read here for logging and again by GetErrorResponseAsync; that
                // works because SendAsync buffers the response body by default.
                string content = response.Content.ReadAsStringAsync().Result;
                logger.DebugFormat("Content: {0}", content);


                PublishingPointError.ErrorInfo errorInfo;
                errorInfo = GetErrorResponseAsync(response).Result.Error;

                // Invalid XML, data or schema codes are reported as a corrupted publishing point;
                // every other code becomes a generic client exception with the server's message.
                if (errorInfo.ErrorCode == SmoothStreamingServiceREST.ErrorCodes.MPE_MGMT_INVALID_XML || 
                   errorInfo.ErrorCode == SmoothStreamingServiceREST.ErrorCodes.MPE_MGMT_INVALID_DATA || 
                   errorInfo.ErrorCode == SmoothStreamingServiceREST.ErrorCodes.MPE_MGMT_INVALID_SCHEMA )
                {
                    throw(new PublishingPointCorruptedException(errorInfo.ErrorMessage));
                }
                else
                {
                    throw (new SmoothStreamingServiceClientException(errorInfo.ErrorMessage));
                }
            }
            else
            {
                logger.DebugFormat("Error response: {0}", response.ToString());

                string content = response.Content.ReadAsStringAsync().Result;
                logger.DebugFormat("Content: {0}", content);

                throw(new SmoothStreamingServiceClientException(
                   String.Format("Error creating publishing point: {0}", response.ToString())));
              }
        }

        /// <summary>
        /// Serializes the payload into an extension element under schemaUri and sets it as the
        /// entry's XML content. It then writes the entry as Atom 1.0 into memory, validates the
        /// content, and returns the text as an application/atom+xml body.
        /// </summary>
        private StringContent CreateRequestContent<T>(SyndicationItem atom, T content)
        {
            XmlSerializer ppSerializer = new XmlSerializer(typeof(T), schemaUri);
            var extContent = new SyndicationElementExtension(content, ppSerializer);

            var xmlContent = new XmlSyndicationContent("application/xml", extContent);
            // Sets the caller's entry content, so the SyndicationItem passed in is changed as a
            // side effect.
            atom.Content = xmlContent;

            MemoryStream buf = new MemoryStream();
            // UTF8Encoding(false) writes no byte order mark, so the decoded string does not begin
            // with U+FEFF.
            XmlWriterSettings setting = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using (XmlWriter w = XmlWriter.Create(buf, setting))
            {
                atom.SaveAsAtom10(w);
                w.Close();
            }
            string request = System.Text.Encoding.UTF8.GetString(buf.ToArray());

            // Validation runs after serialization, on the same content object that was written,
            // and throws before the caller gets any HttpContent back.
            ValidateContent(atom.Content as XmlSyndicationContent, ppSerializer);

            StringContent stringContent = new StringContent(request, Encoding.UTF8, "application/atom+xml"); 
            // An empty CharSet removes the charset parameter, so the Content-Type header carries
            // only the media type.
            stringContent.Headers.ContentType.CharSet = "";

            return (stringContent);
        }
    }
}
