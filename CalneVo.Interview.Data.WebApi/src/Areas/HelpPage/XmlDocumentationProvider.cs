/*
 * Answers Web API's documentation requests from an XML documentation file. Each descriptor is
 * turned into the file's member-id string ("T:" for types; "M:" for methods, with parameter types
 * when there are any), and the matching member's summary, param or returns text is returned with
 * whitespace collapsed. Any lookup that finds nothing returns null.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Http.Controllers;
using System.Web.Http.Description;
using System.Xml.Linq;

namespace CalneVo.Interview.Data.WebApi.Areas.HelpPage
{
    /// <summary>
    /// Documentation of controllers, actions, parameters and models from the compiler's XML
    /// documentation file (member names such as "M:Ns.Type.Method(System.Int32)").
    /// </summary>
    public class XmlDocumentationProvider : IDocumentationProvider
    {
        private readonly XElement members;

        public XmlDocumentationProvider(string documentPath)
        {
            // When no file exists, an empty members element stands in, so every lookup finds
            // nothing and returns null.
            members = File.Exists(documentPath) ? XDocument.Load(documentPath).Root.Element("members") : new XElement("members");
        }

        public string GetDocumentation(HttpControllerDescriptor controllerDescriptor)
        {
            return GetDocumentation(controllerDescriptor.ControllerType);
        }

        public string GetDocumentation(HttpActionDescriptor actionDescriptor)
        {
            var method = (actionDescriptor as ReflectedHttpActionDescriptor)?.MethodInfo;
            // Only reflected actions carry a MethodInfo; any other action descriptor gets null
            // documentation.
            return method == null ? null : Tag(Member(MethodName(method)), "summary");
        }

        public string GetDocumentation(HttpParameterDescriptor parameterDescriptor)
        {
            var method = (parameterDescriptor.ActionDescriptor as ReflectedHttpActionDescriptor)?.MethodInfo;
            // The param element whose name attribute equals the parameter's name is chosen; a
            // missing member or param gives null.
            var node = method == null ? null : Member(MethodName(method))?.Elements("param")
                .FirstOrDefault(p => (string)p.Attribute("name") == parameterDescriptor.ParameterName);
            return Text(node);
        }

        public string GetResponseDocumentation(HttpActionDescriptor actionDescriptor)
        {
            var method = (actionDescriptor as ReflectedHttpActionDescriptor)?.MethodInfo;
            return method == null ? null : Tag(Member(MethodName(method)), "returns");
        }

        private string GetDocumentation(Type type)
        {
            return Tag(Member("T:" + TypeName(type)), "summary");
        }

        private XElement Member(string name)
        {
            // The members are scanned in order on every call, and the first member whose name
            // matches exactly wins.
            return members.Elements("member").FirstOrDefault(m => (string)m.Attribute("name") == name);
        }

        private static string Tag(XElement member, string tag)
        {
            return Text(member?.Element(tag));
        }

        private static string Text(XElement node)
        {
            // Split with null separators breaks on any whitespace, so "\n   Gets  the id\n"
            // becomes "Gets the id". Value joins only text, so an empty element such as a see tag
            // adds nothing.
            return node == null ? null : string.Join(" ", node.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        }

        private static string MethodName(MethodInfo method)
        {
            string name = "M:" + TypeName(method.DeclaringType) + "." + method.Name;
            var parameters = method.GetParameters();
            // A method without parameters gets no parentheses ("M:Ns.C.Get"). Get(int id, string
            // s) gives "M:Ns.C.Get(System.Int32,System.String)".
            return parameters.Length == 0 ? name : name + "(" + string.Join(",", parameters.Select(p => TypeName(p.ParameterType))) + ")";
        }

        private static string TypeName(Type type)
        {
            // A ref or out parameter's type ends in "@", e.g. "System.Int32@".
            if (type.IsByRef)
                return TypeName(type.GetElementType()) + "@";
            if (type.IsArray)
                return TypeName(type.GetElementType()) + "[]";
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
            {
                string outer = TypeName(type.GetGenericTypeDefinition());
                // For List<int>, the definition's name "System.Collections.Generic.List`1" is cut
                // at the backtick, giving "System.Collections.Generic.List{System.Int32}".
                return outer.Substring(0, outer.IndexOf('`')) + "{" + string.Join(",", type.GetGenericArguments().Select(TypeName)) + "}";
            }
            // FullName writes nested types as Outer+Inner, which the file writes as Outer.Inner;
            // Name is used when FullName is null, as for a generic parameter.
            return (type.FullName ?? type.Name).Replace('+', '.');
        }
    }
}
