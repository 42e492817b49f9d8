using System;
using Microsoft.Extensions.Logging;

namespace PTLUtils
{
    /// <summary>
    /// Byte formatting for log text and label names.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Each byte as two hex digits, a space between; e.g. AA 00 0C.
        /// </summary>
        public static string ByteToString(byte[] data)
        {
            return BitConverter.ToString(data).Replace('-', ' ');
        }

        /// <summary>
        /// One byte as two hex digits.
        /// </summary>
        public static string ByteToString(byte data)
        {
            return data.ToString("X2");
        }

        /// <summary>
        /// Two hex digits per byte, in order, no separator; 00 00 00 01 gives "00000001".
        /// </summary>
        public static string ByteToString_Order(byte[] data)
        {
            return Convert.ToHexString(data);
        }
    }

    public static class Logger
    {
        /// <summary>
        /// A console logger that writes messages of the given level and above.
        /// </summary>
        public static ILogger CreateLogger<T>(LogLevel level)
        {
            return LoggerFactory.Create(builder => builder.AddConsole().SetMinimumLevel(level)).CreateLogger<T>();
        }
    }
}
