// Stand-in for HtmlToOpenXml.IO.IWebRequest of the HtmlToOpenXml library (not served here):
// how HtmlConverter fetches the images that an HTML page links to.
namespace HtmlToOpenXml.IO;

public interface IWebRequest
{
    /// <summary>Whether this fetcher handles a URI scheme such as "http".</summary>
    bool SupportsProtocol(string protocol);

    /// <summary>Fetches a resource; null when it cannot be had.</summary>
    Task<Resource?> FetchAsync(Uri requestUri, CancellationToken cancellationToken);
}
