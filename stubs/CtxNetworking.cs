// Stand-in for the maker's CtxNetworking.CLI assembly: parses a URL string into components.
namespace CtxNetworking.CLI
{
    public enum UrlParseStatusCLI
    {
        kUrlParseStatusOK,
        kUrlParseStatusInvalidUrl
    }

    public sealed class UrlComponentsCLI
    {
        private readonly Uri uri;

        private UrlComponentsCLI(Uri uri)
        {
            this.uri = uri;
        }

        /// <summary>OK for an absolute http(s) URL with a host; components is set only then.</summary>
        public static UrlParseStatusCLI GetUrlComponentsFromUrlString(string url, ref UrlComponentsCLI components)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)
                || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)
                || string.IsNullOrEmpty(parsed.Host))
            {
                return UrlParseStatusCLI.kUrlParseStatusInvalidUrl;
            }
            components = new UrlComponentsCLI(parsed);
            return UrlParseStatusCLI.kUrlParseStatusOK;
        }

        public string Host => uri.Host;

        public string GetUrl() => uri.AbsoluteUri;
    }
}
