namespace AirDX.Windows.Core.Dsp;

/// <summary>Pacote de informação decodificado do RDS.</summary>
public sealed record RdsData(int Pi = 0, string Ps = "", string Rt = "", int Pty = -1);
