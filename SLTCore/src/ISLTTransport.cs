/*
 * Abstracts byte-message delivery: broadcast, send to the host or one peer, and raise received
 * payloads.
 */
using System;

namespace SLTCore;
using SLTCore.Core;

public interface ISLTTransport
{
    AuthorityMode Mode { get; }
    string Description { get; }
    event Action<byte[], bool, byte?> Received;
    void Broadcast(byte[] bytes);
    void SendToHost(byte[] bytes);
    void SendToPeer(byte peer, byte[] bytes);
}
