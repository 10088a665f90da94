/*
 * Kinds of validation rule with explicit values 0 to 4, Required through Custom.
 */
namespace PelleZa.Shared.Application.Errors
{
    public enum ValidationRule
    {
        Required = 0,
        Range = 1,
        Format = 2,
        Length = 3,
        Custom = 4,
    }
}
