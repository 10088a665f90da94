/*
 * Constant names for structured log properties, each string spelled exactly like its field, so
 * callers share one spelling instead of repeating literals.
 */
namespace PelleZa.Shared.Application.Logging
{
    public static class LogPropertyNames
    {
        public const string CorrelationId = "CorrelationId";
        public const string OperationName = "OperationName";
        public const string OperationStartTime = "OperationStartTime";
        public const string CategoryName = "CategoryName";
        public const string Timestamp = "Timestamp";
        public const string ThreadId = "ThreadId";
        public const string ProcessId = "ProcessId";
        public const string UserId = "UserId";
        public const string SessionId = "SessionId";
        public const string ServerId = "ServerId";
        public const string WorkshopId = "WorkshopId";
        public const string ModName = "ModName";
        /// <summary>
        /// ErrorCode and StackTrace name error details; the fields above name context such as
        /// operation, timing, thread, process, session and mod identifiers.
        /// </summary>
        public const string ErrorCode = "ErrorCode";
        public const string StackTrace = "StackTrace";
    }
}
