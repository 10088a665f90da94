/*
 * Cleans text typed into the server dialogs before it is checked and stored: control characters
 * (pasted line breaks, tabs, NULs) are removed and the ends trimmed. A null input gives an empty
 * string.
 */
using System.Linq;

namespace PelleZa.Services;

public class SecurityService
{
    public string SanitizeInput(string? input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }

        return new string(input.Where(c => !char.IsControl(c)).ToArray()).Trim();
    }
}
