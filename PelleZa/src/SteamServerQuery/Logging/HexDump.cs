/*
 * Formats a byte array as text lines, each holding an 8-digit hex offset, a fixed-width column of
 * two-digit hex bytes, a " | " separator and a printable-character rendering of the same bytes.
 * One StringBuilder collects the whole output, and a second holds the current line's text column
 * and is reset after each line.
 */
using System.Text;

namespace SteamServerQuery.Logging;

/// <summary>
/// Provides methods to create hex dump representations of binary data.
/// </summary>
public static class HexDump
{
    /// <summary>
    /// Creates a hex dump of the specified byte array.
    /// </summary>
    /// <param name="data">The byte array to dump.</param>
    /// <param name="bytesPerLine">Number of bytes to display per line (default: 16).</param>
    /// <returns>A formatted hex dump string.</returns>
    public static string Create(byte[] data, int bytesPerLine = 16)
    {
        // Null and zero-length input both return "(empty)" rather than an empty string.
        if (data == null || data.Length == 0)
            return "(empty)";

        var result = new StringBuilder();
        var ascii = new StringBuilder();
        
        // Each pass writes one line; for example, 20 bytes at 16 per line give offsets 00000000
        // and 00000010, the second line holding 4 bytes.
        for (int i = 0; i < data.Length; i += bytesPerLine)
        {
            result.Append($"{i:X8}: ");
            
            // Hex bytes
            for (int j = 0; j < bytesPerLine; j++)
            {
                if (i + j < data.Length)
                {
                    result.Append($"{data[i + j]:X2} ");
                }
                else
                {
                    // Three spaces stand in for a missing "XX " so the separator stays aligned on
                    // a short last line.
                    result.Append("   ");
                }
                
                // ASCII representation
                if (i + j < data.Length)
                {
                    byte b = data[i + j];
                    // Only bytes 32 to 126 are printable ASCII; every other byte shows as '.'.
                    ascii.Append(b >= 32 && b < 127 ? (char)b : '.');
                }
                else
                {
                    ascii.Append(' ');
                }
            }
            
            result.Append($" | {ascii}");
            result.AppendLine();
            // Reset so the next line's text column starts empty; without it each line would repeat
            // the text of all earlier lines.
            ascii.Clear();
        }
        
        return result.ToString();
    }
}
