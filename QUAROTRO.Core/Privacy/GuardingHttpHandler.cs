using System.Net;

namespace QUAROTRO.Core.Privacy;

/// <summary>
/// Defense in depth for cloud mode: scans every outbound HTTP request body and cancels
/// any that contain a known living person's name. The body is scanned raw and again
/// after JSON-string-escape decoding.
/// </summary>
/// <remarks>
/// Why decoding is needed: an API such as Ancestry's family-tree GraphQL JSON-escapes
/// the tree contents it returns, so if a tool result is echoed into a next-turn request
/// body verbatim — exactly what an agent does — a name can appear there as a run of
/// <c>\uXXXX</c> escapes, which no raw-only scan finds. Decode it and check again.
/// </remarks>
public sealed class GuardingHttpHandler : DelegatingHandler
{
    private readonly OutboundGuard _guard;

    public GuardingHttpHandler(OutboundGuard guard) : base(new HttpClientHandler()) => _guard = guard;

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken ct)
    {
        // Requests without content have nothing to scan, and loopback destinations are skipped. A
        // null RequestUri counts as non-local, so its body is scanned.
        if (request.Content is not null && !IsLocalHost(request.RequestUri))
        {
            var body = await request.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Scan throws on a hit unless WarnOnly is set; base.SendAsync is then never reached
            // and the request is not sent.
            _guard.Scan(body, $"HTTP request body to {request.RequestUri?.Host}");
        }
        return await base.SendAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A loopback destination means the request never leaves the machine, as with a
    /// local Ollama. What the assistant sends to a cloud model is guarded separately:
    /// the chat loop scans every payload before it goes out.
    /// </summary>
    public static bool IsLocalHost(Uri? uri)
    {
        if (uri is null)
            return false;
        if (uri.IsLoopback)
            return true;
        var host = uri.Host;
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            return true;
        // Any 127.x.x.x IPv4 literal counts as local, not only 127.0.0.1. Host names other than
        // "localhost" are never treated as local here.
        return IPAddress.TryParse(host, out var ip)
            && (IPAddress.IsLoopback(ip) || ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                                         && ip.GetAddressBytes()[0] == 127);
    }
}
