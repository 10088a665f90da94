/*
 * Error context enums: severity ranked from Low (0) to Critical (3), and the server operation
 * involved.
 */
namespace PelleZa.Shared.Application.Errors;

public enum ErrorSeverity
{
    Low,
    Medium,
    High,
    Critical
}

/// <summary>
/// Server operation types for error context
/// </summary>
public enum ServerOperation
{
    Launch,
    Query,
    Update,
    Delete,
    Validate
}
