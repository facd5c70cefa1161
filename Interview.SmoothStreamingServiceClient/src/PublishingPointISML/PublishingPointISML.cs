/*
 * Maps the SMIL document kept in an .isml file: a smil root whose head holds meta elements with
 * name and content attributes, all in the SMIL 2.0 namespace. SmoothStreamingServiceIIS fills head
 * to write a point's file, and reads the file back to compare settings.
 */
using System.Xml.Serialization;

namespace Interview.SmoothStreamingServiceClient.PublishingPointISML
{
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.w3.org/2001/SMIL20/Language")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.w3.org/2001/SMIL20/Language", IsNullable=false)]
    public class smil {
        
        private System.Collections.ArrayList headField;
        
        /// <summary>
        /// head is an untyped ArrayList. Only smilMeta is declared to the serializer as an item
        /// type, and each item is written as a meta element.
        /// </summary>
        [System.Xml.Serialization.XmlArrayAttribute("head")]
        [System.Xml.Serialization.XmlArrayItemAttribute("meta", typeof(smilMeta))]
        public System.Collections.ArrayList head {
            get {
                return this.headField;
            }
            set {
                this.headField = value;
            }
        }
    }

    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.w3.org/2001/SMIL20/Language")]
    public class smilMeta {
        
        private string nameField;
        
        private string contentField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string content {
            get {
                return this.contentField;
            }
            set {
                this.contentField = value;
            }
        }
    }

}
