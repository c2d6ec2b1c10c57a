/*
 * Closes each local transport endpoint of one peer client, stopping its video display session
 * first when an endpoint carries the video publication.
 */
using System;
namespace Osmium.Core.Network {
    using Osmium.Core;
    using System.Collections.Concurrent;


public sealed partial class P2PCoordinator : IDisposable
{
    public async System.Threading.Tasks.Task CloseTransportClientAsync(PeerTransportClient client)
    {
        if (client == null) { return; }

        foreach (PeerTransportEndpoint endpoint in client.Endpoints ?? Array.Empty<PeerTransportEndpoint>())
        {
            if (string.Equals(endpoint.PublicationId, VideoStreamPublicationId, StringComparison.OrdinalIgnoreCase))
            {
                this.StopVideoDisplaySession(client.DeviceId);
                // Stops the session at most once, even when several endpoints match
                // case-insensitively.
                break;
            }
        }

        PeerTransportEndpoint[] endpoints = client.Endpoints ?? Array.Empty<PeerTransportEndpoint>();
        for (int i = 0; i < endpoints.Length; i++)
        {
            // Closes run in sequence, each awaited before the next starts.
            await CloseLocalTransportEndpointAsync(client.DeviceId, endpoints[i]).ConfigureAwait(false);
        }
    }
}
}
