using System;
using System.Security.Cryptography;

namespace TalmeVio.Excel.Licensing.States
{
    /// <summary>
    /// The licence module's protected string table and its cipher. The table is not part of this build and is not
    /// decoded: every call refuses, so no licence can be read or validated.
    /// </summary>
    internal static class SchemaParamsStatus
    {
        private static Exception Unavailable()
        {
            return new NotSupportedException("The protected string table is not part of this build.");
        }

        internal static string FlushMessage(int id) { throw Unavailable(); }
        internal static bool CalculateMessage(int id) { throw Unavailable(); }
        internal static byte[] RemoveMessage(byte[] data) { throw Unavailable(); }
        internal static SymmetricAlgorithm NewMessage() { throw Unavailable(); }
    }
}
