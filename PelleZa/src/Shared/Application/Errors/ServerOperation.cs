/*
 * Kinds of server operation, explicit values 0 to 4 from Launch to Validate.
 */
namespace PelleZa.Shared.Application.Errors
{
    public enum ServerOperation
    {
        Launch = 0,
        Query = 1,
        Update = 2,
        Delete = 3,
        Validate = 4,
    }
}
