// Stand-in for Microsoft.Graph's ServiceException, which the Axon Evidence upload catches. The
// Microsoft Graph client of that era is not served (4.54.0 needs a Microsoft.Graph.Core 2.x that
// is not served), and nothing else of it is called outside the left-out Graph controller.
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
