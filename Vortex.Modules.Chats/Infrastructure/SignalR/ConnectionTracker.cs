/*
 * Keeps the open hub connection ids of each user in memory. The inner dictionary is used as a
 * concurrent set, and its byte values are not used.
 */
using System.Collections.Concurrent;

namespace Vortex.SignalR.Connections;

public interface IConnectionTracker
{
    void Add(Guid userId, string connectionId);
    void Remove(Guid userId, string connectionId);
    IReadOnlyCollection<string> GetConnections(Guid userId);
}

/// <summary>
/// The open hub connections of each user.
/// </summary>
public sealed class ConnectionTracker : IConnectionTracker
{
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, byte>> _connections = new();

    public void Add(Guid userId, string connectionId) =>
        _connections.GetOrAdd(userId, _ => new())[connectionId] = 0;

    public void Remove(Guid userId, string connectionId)
    {
        if (_connections.TryGetValue(userId, out var connections))
        {
            connections.TryRemove(connectionId, out _);
        }
    }

    /// <summary>
    /// Returns a snapshot copy, so callers can await per connection while others connect or
    /// disconnect. An unknown user gets an empty list.
    /// </summary>
    public IReadOnlyCollection<string> GetConnections(Guid userId) =>
        _connections.TryGetValue(userId, out var connections) ? connections.Keys.ToList() : [];
}
