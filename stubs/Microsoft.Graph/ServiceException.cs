// Stand-in for Microsoft.Graph's ServiceException, which the Axon Evidence and Microsoft Graph
// uploads catch. The Microsoft Graph client of that era is not served (4.54.0 needs a
// Microsoft.Graph.Core 2.x that is not served); the members the Graph upload calls are in
// GraphServiceClient.cs.
using System;

namespace Microsoft.Graph
{
    /// <summary>A failed call to the Microsoft Graph service.</summary>
    public class ServiceException : Exception
    {
        public ServiceException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
