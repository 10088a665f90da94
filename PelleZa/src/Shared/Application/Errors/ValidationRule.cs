/*
 * Names the kind of validation rule a failed check violated.
 */
namespace PelleZa.Shared.Application.Errors;

public enum ValidationRule
{
    Required,
    Range,
    Format,
    Length,
    Custom
}
