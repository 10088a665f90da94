/*
 * The field checks of the server dialogs: an address (IPv4, IPv6 or a DNS name), a port, and a
 * server name. Each returns whether the value is valid and, if not, the message to show.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace PelleZa.Services;

public class ValidationService
{
    private const int MaxServerNameLength = 255;

    public InputValidationResult ValidateDnsOrIp(string? address)
    {
        var value = address?.Trim() ?? string.Empty;
        if (value.Length == 0)
        {
            return InputValidationResult.Invalid("An address is required");
        }

        // Only digits and dots must be a whole IPv4 address (IPAddress.TryParse would take "1.2"
        // as 1.0.0.2).
        if (value.All(c => char.IsDigit(c) || c == '.'))
        {
            var parts = value.Split('.');
            return parts.Length == 4 && parts.All(p => p.Length is > 0 and <= 3 && int.Parse(p) <= 255)
                ? InputValidationResult.Valid
                : InputValidationResult.Invalid($"'{value}' is not a valid IPv4 address");
        }

        if (value.Contains(':'))
        {
            return IPAddress.TryParse(value, out var ip) && ip.AddressFamily == AddressFamily.InterNetworkV6
                ? InputValidationResult.Valid
                : InputValidationResult.Invalid($"'{value}' is not a valid IP address");
        }

        return value.Length <= 253 && Uri.CheckHostName(value) == UriHostNameType.Dns
            ? InputValidationResult.Valid
            : InputValidationResult.Invalid($"'{value}' is not a valid IP address or host name");
    }

    public InputValidationResult ValidatePort(int port, string fieldName)
    {
        return port is >= 1 and <= 65535
            ? InputValidationResult.Valid
            : InputValidationResult.Invalid($"The {fieldName} must be between 1 and 65535");
    }

    public InputValidationResult ValidateServerName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return InputValidationResult.Invalid("A server name is required");
        }

        return name.Length <= MaxServerNameLength
            ? InputValidationResult.Valid
            : InputValidationResult.Invalid($"The server name can be at most {MaxServerNameLength} characters");
    }
}

public sealed record InputValidationResult(bool IsValid, string? ErrorMessage)
{
    public static readonly InputValidationResult Valid = new(true, null);

    public static InputValidationResult Invalid(string message) => new(false, message);
}
