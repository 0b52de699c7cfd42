namespace AirDX.Windows.Core.Model;

/// <summary>Estado do servidor para este cliente (mensagem ClientSync, 9 valores na ordem do fio).</summary>
public sealed record ClientSync(
    bool CanControl,
    uint Gain,
    long DeviceCenterHz,
    long IqCenterHz,
    long FftCenterHz,
    long MinIqCenterHz,
    long MaxIqCenterHz,
    long MinFftCenterHz,
    long MaxFftCenterHz);
