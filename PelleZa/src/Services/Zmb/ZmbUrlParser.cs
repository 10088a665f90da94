using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace PelleZa.Services.Zmb;

/// <summary>
/// Parses and validates a <c>zmb://</c> server link. Syntax-only: this class does not resolve
/// DNS or otherwise touch the network.
/// </summary>
public static class ZmbUrlParser
{
    public const string Scheme = "zmb://";
    public const int MaxUrlLength = 2048;
    public const int MaxParams = 12;
    public const int MaxKeyLength = 32;
    public const int MaxValueLength = 512;
    public const int MaxHostLength = 255;

    // Dot-separated labels (1-63 chars, alphanumeric at both ends, dashes only in the middle).
    private static readonly Regex HostnameRegex = new(
        @"^(?=.{1,255}$)([A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?)(\.[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*$",
        RegexOptions.Compiled);

    public enum Failure
    {
        None,
        NotAZmbUrl,
        TooLong,
        MalformedQuery,
        UnknownAction,
        TooManyParameters,
        ParameterTooLong,
        MissingAddress,
        InvalidHost,
        InvalidPort
    }

    private static Result Fail(Failure reason) => new() { Success = false, Reason = reason };

    public static Result Parse(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !url.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
            return Fail(Failure.NotAZmbUrl);
        if (url.Length > MaxUrlLength)
            return Fail(Failure.TooLong);

        var afterScheme = url[Scheme.Length..];
        // Only the text between the first and second '?' is read as the query, so anything after a
        // second '?' is ignored.
        var splitParams = afterScheme.Split('?');
        if (splitParams.Length < 2)
            return Fail(Failure.MalformedQuery);

        if (!string.Equals(splitParams[0], "server", StringComparison.OrdinalIgnoreCase))
            return Fail(Failure.UnknownAction);

        // Empty segments from "&&" or a trailing '&' are dropped before counting, so they do not
        // use up the twelve-parameter allowance.
        var paramParts = splitParams[1].Split('&', StringSplitOptions.RemoveEmptyEntries);
        if (paramParts.Length > MaxParams)
            return Fail(Failure.TooManyParameters);

        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var segment in paramParts)
        {
            // Splitting with a limit of 2 keeps any further '=' inside the value; a segment with
            // no '=' at all is skipped rather than failing the parse.
            var kv = segment.Split('=', 2);
            if (kv.Length != 2)
                continue;
            if (kv[0].Length > MaxKeyLength || kv[1].Length > MaxValueLength)
                return Fail(Failure.ParameterTooLong);
            string decoded;
            // If unescaping throws, the raw text is kept; the value length is checked again after
            // decoding because decoding can change it.
            try { decoded = Uri.UnescapeDataString(kv[1]); }
            catch { decoded = kv[1]; }
            if (decoded.Length > MaxValueLength)
                return Fail(Failure.ParameterTooLong);
            // Keys ignore case and a repeated key overwrites the earlier one, so the last value
            // wins.
            dict[kv[0]] = decoded;
        }

        var host = dict.GetValueOrDefault("ip");
        var portStr = dict.GetValueOrDefault("gamePort");
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(portStr))
            return Fail(Failure.MissingAddress);

        if (!IsValidHostOrIp(host))
            return Fail(Failure.InvalidHost);

        if (!int.TryParse(portStr, out var gamePort) || gamePort < 1 || gamePort > 65535)
            return Fail(Failure.InvalidPort);

        // An absent or non-numeric queryPort defaults to gamePort + 1: gamePort 7777 gives 7778,
        // while gamePort 65535 gives 65536, which fails the range check below.
        var queryPort = int.TryParse(dict.GetValueOrDefault("queryPort"), out var qp) ? qp : gamePort + 1;
        if (queryPort < 1 || queryPort > 65535)
            return Fail(Failure.InvalidPort);

        // Password and version are optional and stay null when absent; the password holds the
        // percent-decoded value.
        return new Result
        {
            Success = true,
            Host = host,
            GamePort = gamePort,
            QueryPort = queryPort,
            EncodedPassword = dict.GetValueOrDefault("password"),
            VersionType = dict.GetValueOrDefault("version")
        };
    }

    public static bool IsValidHostOrIp(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > MaxHostLength)
            return false;

        // IP literals (v4/v6) are accepted as-is; anything else must be a well-formed hostname.
        if (IPAddress.TryParse(value, out _))
            return true;

        // A hostname fails to match if it has an underscore, a label that starts or ends with a
        // dash, or a label over 63 characters.
        return HostnameRegex.IsMatch(value);
    }

    /// <summary>
    /// On failure only Success and Reason are set, so Host is empty and both ports are 0.
    /// </summary>
    public sealed class Result
    {
        public bool Success { get; init; }
        public Failure Reason { get; init; }
        public string Host { get; init; } = string.Empty;
        public int GamePort { get; init; }
        public int QueryPort { get; init; }
        public string? EncodedPassword { get; init; }
        public string? VersionType { get; init; }
    }
}
