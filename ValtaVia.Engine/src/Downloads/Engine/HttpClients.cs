namespace Downloads.Engine;

/// <summary>Makes the one HttpClient a run uses for its list and all its files.</summary>
public static class HttpClients
{
    /// <summary>A client that keeps up to <paramref name="parallel"/> connections open to a server.</summary>
    public static HttpClient Create(int parallel, string userAgent)
    {
        var http = new HttpClient(new SocketsHttpHandler
        {
            MaxConnectionsPerServer = Math.Max(1, parallel),
        });
        http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        return http;
    }
}
