// Stand-in for HtmlToOpenXml.IO.Resource of the HtmlToOpenXml library (not served here):
// a fetched resource, as an IWebRequest returns it.
using System.Net;

namespace HtmlToOpenXml.IO;

public sealed class Resource
{
    public HttpStatusCode StatusCode { get; set; }

    /// <summary>The body; HtmlConverter reads and disposes it.</summary>
    public Stream? Content { get; set; }
}
