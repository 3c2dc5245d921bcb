using System.Net;

namespace QUAROTRO.Core.Privacy;

/// <summary>
/// Delegating handler that runs each outbound request body through the <see cref="OutboundGuard"/>
/// before the request leaves the process. The guard throws if any protected value survived token
/// replacement — that exception aborts the send. Loopback destinations bypass the scan.
/// </summary>
public sealed class GuardingHttpHandler : DelegatingHandler
{
    private OutboundGuard _guard;

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken ct)
    {
        // Requests with no body have nothing to scan, and loopback destinations are exempt because
        // the data never leaves the machine.
        if (request.Content is not null && !IsLocalHost(request.RequestUri))
        {
            // Reading the content here runs before the base send, so a guard exception stops the
            // request from going out.
            var body = await request.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            _guard.Scan(body, $"HTTP request body to {request.RequestUri?.Host}");
        }
        return await base.SendAsync(request, ct).ConfigureAwait(false);
    }

    public static bool IsLocalHost(Uri? uri)
    {
        if (uri is null) return false;
        if (uri.IsLoopback) return true;
        var host = uri.Host;
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
        if (IPAddress.TryParse(host, out var ip))
        {
            if (IPAddress.IsLoopback(ip)) return true;
            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                && ip.GetAddressBytes()[0] == 127) return true;
        }
        return false;
    }
}
