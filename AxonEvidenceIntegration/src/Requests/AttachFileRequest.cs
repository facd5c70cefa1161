/*
 * Builds a nested request payload that describes one file to attach: its name, size, ingestion key
 * and video MIME type, plus optional text markers. Property initializers create the nested
 * ingestion, mediaType and video objects before the constructor body runs. The constructor can
 * therefore write straight into them without null checks. Each bookmark becomes a TextMarkerInfo
 * inside mediaType.video.markers.
 */
using System.Collections.Generic;

namespace AxonEvidenceIntegration.Requests
{
    class AttachFileRequest
    {
        public AttachFileRequest(string ingestionKey, string filename, long fileSize, string fileType, List<AxonMarker> bookmarks=null)
        {
            this.ingestion.uniqueKey = ingestionKey;
            this.name = filename;
            this.size = fileSize;
            this.mediaType.video.mimeType = fileType;

            if (bookmarks != null)
            {
                // Each marker's offset, title and text are copied into a new entry in the given
                // order. A null list skips this step and an empty list adds nothing, so markers
                // stays empty in both cases.
                bookmarks.ForEach(m => mediaType.video.markers.Add(new TextMarkerInfo(m.offset, m.title, m.text)));
            }
        }

        public string name { get; set; }
        public IngestionInfo ingestion { get; set; } = new IngestionInfo();
        public MediaTypeInfo mediaType { get; set; } = new MediaTypeInfo();
        public long size { get; set; }

        internal class MediaTypeInfo
        {
            public VideoTypeInfo video { get; set; } = new VideoTypeInfo();

        }

        internal class VideoTypeInfo
        {
            public string mimeType { get; set; }
            /// <summary>
            /// The constructor never sets duration, so it stays 0 unless a caller assigns it.
            /// </summary>
            public int duration { get; set; }
            public List<TextMarkerInfo> markers { get; set; } = new List<TextMarkerInfo>();
        }

        internal class TextMarkerInfo
        {
            public TextMarkerInfo()
            {

            }

            public TextMarkerInfo(long offset, string title, string description)
            {
                this.textMarker.offset = offset;
                this.textMarker.title = title;
                this.textMarker.description = description;
            }

            public TextMarkerDetail textMarker { get; set; } = new TextMarkerDetail();
        }

        internal class TextMarkerDetail
        {
            public long offset { get; set; }
            public string title { get; set; }
            public string description  { get; set; }
        }
    }
}
