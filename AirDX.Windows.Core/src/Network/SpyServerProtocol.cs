/*
 * Defines the numeric codes of the Spyserver protocol, covering commands, message types, sample
 * formats, setting IDs and stream flags, with a lookup that names device types.
 */
using System;

namespace AirDX.Windows.Core.Network;

/// <summary>Constantes do protocolo Spyserver: mensagens, comandos, configurações e formatos.</summary>
public static class SpyServerProtocol
{
    public const int HelloMagic = 0x53505953;           // "SPYS"
    public const int ProtocolVersion = 0x020006A4;
    public const string ClientId = "AirDX-Windows";
    public const int MessageHeaderSize = 20;
    public const int DeviceInfoSize = 48;

    /// <summary>Largura em pixels do espectro FFT exibido.</summary>
    public const int FftDisplayPixels = 1024;

    public static class DeviceType
    {
        public const int Invalid = 0;
        public const int AirspyOne = 1;
        public const int AirspyHf = 2;
        public const int Rtlsdr = 3;

        /// <summary>
        /// Unknown codes fall through to a label that includes the raw number, so any int yields a
        /// name.
        /// </summary>
        public static string Name(int type) => type switch
        {
            AirspyOne => "Airspy One/Mini",
            AirspyHf => "Airspy HF+",
            Rtlsdr => "RTL-SDR",
            _ => $"Desconhecido ({type})",
        };
    }

    public static class Command
    {
        public const int Hello = 0;
        public const int GetSetting = 1;
        public const int SetSetting = 2;
        public const int Ping = 3;
    }

    /// <summary>Tipos de mensagem de fluxo de dados servidor→cliente.</summary>
    public static class MessageType
    {
        public const int DeviceInfo = 0;
        public const int ClientSync = 1;
        public const int Pong = 2;
        public const int Ready = 3;
        /// <summary>
        /// IQ message types are numbered from 100 and FFT ones from 300, while SampleFormat uses
        /// its own codes 1 to 4, so a message type and a format code are never interchangeable.
        /// </summary>
        public const int Uint8Iq = 100;
        public const int Int16Iq = 101;
        public const int Int24Iq = 102;
        public const int FloatIq = 103;
        public const int Dint4Fft = 300;
        public const int Uint8Fft = 301;
    }

    public static class SampleFormat
    {
        public const int Invalid = 0;
        public const int Uint8 = 1;
        public const int Int16 = 2;
        public const int Int24 = 3;
        public const int Float = 4;
    }

    /// <summary>IDs de configuração endereçáveis via SetSetting / GetSetting.</summary>
    public static class Setting
    {
        public const int StreamingMode = 0;
        public const int StreamingEnabled = 1;
        public const int Gain = 2;

        // IQ — configuração do fluxo principal
        public const int IqFormat = 100;
        /// <summary>
        /// IQ setting IDs sit in the 100s next to IqFormat, and FFT setting IDs sit in the 200s.
        /// </summary>
        public const int IqFrequency = 101;
        public const int IqDecimation = 102;
        public const int IqDigitalGain = 103;

        // fft — configuração do fluxo de espectro
        public const int FftFormat = 200;
        public const int FftFrequency = 201;
        public const int FftDecimation = 202;
        public const int FftDbOffset = 203;
        public const int FftDbRange = 204;
        /// <summary>
        /// This is setting ID 205, distinct from the outer FftDisplayPixels constant of 1024, which
        /// is a pixel count rather than an ID.
        /// </summary>
        public const int FftDisplayPixels = 205;
    }

    public static class StreamMode
    {
        public const int IqOnly = 1 << 0;
        public const int FftOnly = 1 << 2;
        /// <summary>
        /// StreamMode values are bit flags, and FftIq ORs the IQ and FFT bits to give 5 (1 | 4).
        /// </summary>
        public const int FftIq = IqOnly | FftOnly;
    }

    public static class StreamType
    {
        public const int Status = 0;
        /// <summary>
        /// StreamType flags use distinct bits so they can be combined in a mask, and Status is 0 so
        /// it sets no bit.
        /// </summary>
        public const int Iq = 1 << 0;
        public const int Af = 1 << 1;
        public const int Fft = 1 << 2;
    }
}
