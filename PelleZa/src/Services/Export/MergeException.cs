/*
 * Holds the exception type for merge failures and a record of per-table merge counts.
 */
namespace PelleZa.Services.Export
{
    public sealed class MergeException : Exception
    {
        public MergeException(string message, Exception? inner = null) : base(message, inner) { }
    }

    public sealed record TableMergeStat(string Table, int Incoming, int New, int Existing);
}
