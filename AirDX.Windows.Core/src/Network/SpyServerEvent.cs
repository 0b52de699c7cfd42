/*
 * Events a spy-server connection reports: log lines, device readiness, throughput, connection
 * loss, reconnect attempts, recovery and sync data.
 */
namespace AirDX.Windows.Core.Network;

using AirDX.Windows.Core.Model;

/// <summary>
/// Each event is a nested sealed record, so consumers can pattern-match on its type.
/// </summary>
public abstract record SpyServerEvent
{
    public sealed record Log(string Message) : SpyServerEvent;
    public sealed record DeviceReady(DeviceInfo Info) : SpyServerEvent;
    public sealed record Throughput(int BytesPerSecond, long PacketsTotal) : SpyServerEvent;
    public sealed record ConnectionLost(string Reason) : SpyServerEvent;
    public sealed record Reconnecting(int Attempt) : SpyServerEvent;
    public sealed record Reconnected : SpyServerEvent;
    public sealed record Sync(ClientSync SyncData) : SpyServerEvent;
}
