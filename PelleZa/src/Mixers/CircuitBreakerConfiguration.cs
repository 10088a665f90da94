/*
 * When a source stops answering: after FailureThreshold failed queries in a row it is left alone
 * for ResetTimeout, then tried again.
 */
using System;

namespace PelleZa.Mixers;

public class CircuitBreakerConfiguration
{
    public int FailureThreshold { get; set; } = 5;

    public TimeSpan ResetTimeout { get; set; } = TimeSpan.FromMinutes(1);
}
