/*
 * XML serialization classes for a SMIL 2.0 document: a root smil element with a head list of
 * name/content meta pairs and a body whose switch holds one video and one audio element, each
 * carrying a src attribute. XmlSerializer reads and writes every type through its public
 * properties, which store into private fields. All the types share the SMIL 2.0 namespace, so the
 * XML must use it or elements will not bind.
 */
using System.Xml.Serialization;

namespace Interview.SmoothStreamingServiceClient.HLSManifest
{
    /// <summary>
    /// SMIL document with head metadata and a body switch holding one video and one audio entry.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.w3.org/2001/SMIL20/Language")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "http://www.w3.org/2001/SMIL20/Language", IsNullable = false)]
    public class smil
    {

        /// <summary>
        /// Serialized as a head element that wraps one meta element per array entry; stays null
        /// until assigned or deserialized.
        /// </summary>
        private smilMeta[] headField;

        private smilBody bodyField;

        /// <summary>
        /// Empty-element meta entries are not allowed to be null in the array.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("meta", IsNullable = false)]
        public smilMeta[] head
        {
            get
            {
                return this.headField;
            }
            set
            {
                this.headField = value;
            }
        }

        /// <summary>
        /// Element names come from property names, so renaming a property here changes the XML that
        /// is read and written.
        /// </summary>
        public smilBody body
        {
            get
            {
                return this.bodyField;
            }
            set
            {
                this.bodyField = value;
            }
        }
    }

    /// <summary>
    /// AnonymousType keeps the class name out of the XML, so only the enclosing property name and
    /// the namespace identify the element.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.w3.org/2001/SMIL20/Language")]
    public class smilMeta
    {

        private string nameField;

        private string contentField;

        /// <summary>
        /// Written as an attribute of meta rather than a child element; a null value leaves the
        /// attribute out of the output.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string content
        {
            get
            {
                return this.contentField;
            }
            set
            {
                this.contentField = value;
            }
        }
    }

    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.w3.org/2001/SMIL20/Language")]
    public class smilBody
    {

        private smilBodySwitch switchField;

        /// <summary>
        /// The @ prefix lets the C# keyword serve as the element name "switch".
        /// </summary>
        public smilBodySwitch @switch
        {
            get
            {
                return this.switchField;
            }
            set
            {
                this.switchField = value;
            }
        }
    }

    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.w3.org/2001/SMIL20/Language")]
    public class smilBodySwitch
    {

        /// <summary>
        /// Each of video and audio maps to a single child element of switch.
        /// </summary>
        private smilBodySwitchVideo videoField;

        private smilBodySwitchAudio audioField;

        public smilBodySwitchVideo video
        {
            get
            {
                return this.videoField;
            }
            set
            {
                this.videoField = value;
            }
        }

        public smilBodySwitchAudio audio
        {
            get
            {
                return this.audioField;
            }
            set
            {
                this.audioField = value;
            }
        }
    }

    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.w3.org/2001/SMIL20/Language")]
    public class smilBodySwitchVideo
    {

        private string srcField;

        /// <summary>
        /// Like the audio src, this is an XML attribute, so it is read from src="..." on the
        /// element and not from its text.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string src
        {
            get
            {
                return this.srcField;
            }
            set
            {
                this.srcField = value;
            }
        }
    }

    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.w3.org/2001/SMIL20/Language")]
    public class smilBodySwitchAudio
    {

        private string srcField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string src
        {
            get
            {
                return this.srcField;
            }
            set
            {
                this.srcField = value;
            }
        }
    }
}
