/*
 * Connects one client transport directly to one server transport in the same process, for a single
 * peer. The constructor registers that peer with the server, so it exists before the first Pump.
 * Each Pump ticks the client, feeds its outbound messages to the server under the peer id, ticks
 * the server, and then delivers up to maxBytes of the server's output for that peer back to the
 * client, sent from the server peer id.
 */
using System;

namespace Ralderix.Core
{
    public sealed class AuthorityDirectChannel
    {
        private readonly long _peerId;
        private readonly long _serverPeerId;
        private readonly AuthorityServerTransport _server;
        private readonly AuthorityClientTransport _client;

        public AuthorityDirectChannel(
            long peerId,
            long serverPeerId,
            AuthorityServerTransport server,
            AuthorityClientTransport client)
        {
            _peerId = peerId;
            _serverPeerId = serverPeerId;
            _server = server ?? throw new ArgumentNullException(nameof(server));
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _server.AddPeer(peerId);
        }

        public void Pump(
            long nowMilliseconds,
            int maxBytes = int.MaxValue,
            Func<long, bool> canQueue = null)
        {
            _client.Tick(nowMilliseconds);
            foreach (var message in _client.DrainOutbound())
                _server.Receive(_peerId, message, nowMilliseconds);
            // Queuing is always allowed for this channel's own peer. Any other peer is allowed
            // unless canQueue returns false, so a null canQueue allows every peer.
            _server.Tick(nowMilliseconds, peerId =>
                peerId == _peerId || canQueue?.Invoke(peerId) != false);
            foreach (var outbound in _server.DrainOutbound(_peerId, maxBytes))
                _client.Receive(_serverPeerId, outbound.Message, nowMilliseconds);
        }
    }
}
