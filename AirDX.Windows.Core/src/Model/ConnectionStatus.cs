namespace AirDX.Windows.Core.Model;

/// <summary>Estado da conexão com o rádio.</summary>
public enum ConnectionStatus
{
    /// <summary>
    /// Connection states, in order of progress.
    /// </summary>
    Offline,
    Connecting,
    Online,
}
