using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using AirDX.Windows.Core.Model;
using AirDX.Windows.Core.Network;

namespace AirDX.Windows.Core.Radio;

/// <summary>Fonte de IQ e FFT de um rádio remoto.</summary>
public interface IIqSource : IDisposable
{
    /// <summary>
    /// Null until a connection succeeds.
    /// </summary>
    DeviceInfo? DeviceInfo { get; }
    bool Connected { get; }
    /// <summary>
    /// Packets come through channels so the network reader and DSP consumer run apart.
    /// </summary>
    ChannelReader<IQPacket> IqPackets { get; }
    ChannelReader<FftFrame> FftFrames { get; }

    /// <summary>Decimação do fluxo FFT.</summary>
    int FftDecimation { get; set; }

    /// <summary>Eventos assíncronos do servidor.</summary>
    event Action<SpyServerEvent>? OnEvent;

    /// <summary>
    /// Resolves with the device description once the handshake completes.
    /// </summary>
    Task<DeviceInfo> ConnectAsync(string target, int port, CancellationToken ct = default);
    void Disconnect();

    Task SetIqFormatAsync(int format); // Uint8/Int16/Int24/Float
    /// <summary>
    /// Decimation stages are given by index, not by resulting rate.
    /// </summary>
    Task SetDecimationAsync(int stage);
    Task SetFrequencyAsync(long hz);
    Task SetDigitalGainAutoAsync();    // ganho digital auto do próprio servidor
    Task SetGainAsync(int index);
    Task StartStreamAsync();
    Task StopStreamAsync();

    /// <summary>FFT: janela de exibição em dB (offset e faixa).</summary>
    Task SetFftDbAsync(int offsetDb, int rangeDb);
    Task SetFftFrequencyAsync(long hz);
    Task SetFftDecimationAsync(int stage);
}
