// Replacement for the fiscal device maker's library (ecr.dll), which can't be had here: NOT the
// maker's code. It holds only what FiscalService calls, and speaks a frame of this project's own
// (the device stand-in in stubs/FiscalDevice speaks the same one):
//   host to device  01 SEQ CMD LENHI LENLO DATA 03
//   device to host  01 SEQ CMD LENHI LENLO DATA 04 S0 S1 S2 S3 S4 S5 03
// SEQ counts 0x20..0x7F and is echoed back; S0..S5 are the device's status bytes.
using System.IO.Ports;
using System.Text;

namespace Accent.Ecr
{
    public enum EcrResultStatus
    {
        Success,
        /// <summary>No reply came before the read timeout.</summary>
        NoResponse,
        /// <summary>A reply came, but not in the frame's form or not for this command.</summary>
        InvalidResponse,
        /// <summary>The reply's status bytes report an error (S0 bit 5).</summary>
        DeviceError
    }

    public class EcrResult
    {
        public EcrResultStatus ResultStatus { get; set; }
        /// <summary>The six status bytes, null without a whole reply.</summary>
        public byte[]? Status { get; set; }
        /// <summary>The reply's data field.</summary>
        public byte[]? Data { get; set; }
        /// <summary>Every byte received for the command, frame included.</summary>
        public List<int> Response { get; set; } = new();
    }

    /// <summary>Text to and from the device's code page, 1251.</summary>
    public static class EcrTranslator
    {
        private static readonly Encoding Cp1251 = CodePagesEncodingProvider.Instance.GetEncoding(1251)!;

        public static byte[] ConvertCp1251ToCyrillicByteArray(string text) => Cp1251.GetBytes(text);

        public static byte ConvertCp1251CharToByte(char c) => Cp1251.GetBytes(new[] { c })[0];

        public static string ConvertByteArrayToCp1251String(byte[] bytes) => Cp1251.GetString(bytes);
    }

    public class Ecr
    {
        private const byte Start = 0x01, Separator = 0x04, End = 0x03;

        private readonly SerialPort _port;
        private byte _seq = 0x7F;

        public Ecr(string portName, int baudRate)
        {
            // The library's own timeouts, so a silent device can't hang a command.
            _port = new SerialPort(portName, baudRate) { ReadTimeout = 2000, WriteTimeout = 2000 };
        }

        public static string GetVersion() => typeof(Ecr).Assembly.GetName().Version!.ToString();

        public void OpenPort() => _port.Open();

        public void ClosePort() => _port.Close();

        /// <summary>Sends one command and reads the device's reply to it.</summary>
        public EcrResult WriteCommand(byte command, byte[] data)
        {
            _seq = _seq >= 0x7F ? (byte)0x20 : (byte)(_seq + 1);
            var frame = new List<byte> { Start, _seq, command, (byte)(data.Length >> 8), (byte)data.Length };
            frame.AddRange(data);
            frame.Add(End);

            _port.DiscardInBuffer();
            _port.Write(frame.ToArray(), 0, frame.Count);

            var result = new EcrResult();
            try
            {
                // A late reply to an earlier command is skipped; only this command's counts.
                while (true)
                {
                    while (Read(result) != Start) { }
                    byte seq = Read(result), cmd = Read(result);
                    int length = Read(result) << 8 | Read(result);
                    var reply = new byte[length];
                    for (int i = 0; i < length; i++) reply[i] = Read(result);
                    if (Read(result) != Separator)
                        return Invalid(result);
                    var status = new byte[6];
                    for (int i = 0; i < status.Length; i++) status[i] = Read(result);
                    if (Read(result) != End)
                        return Invalid(result);
                    if (seq != _seq) continue;
                    if (cmd != command)
                        return Invalid(result);

                    result.Data = reply;
                    result.Status = status;
                    result.ResultStatus = (status[0] & 0x20) != 0 ? EcrResultStatus.DeviceError : EcrResultStatus.Success;
                    return result;
                }
            }
            catch (TimeoutException)
            {
                result.ResultStatus = EcrResultStatus.NoResponse;
                return result;
            }
        }

        private byte Read(EcrResult result)
        {
            var b = (byte)_port.ReadByte();
            result.Response.Add(b);
            return b;
        }

        private static EcrResult Invalid(EcrResult result)
        {
            result.ResultStatus = EcrResultStatus.InvalidResponse;
            return result;
        }
    }
}
