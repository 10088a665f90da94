/*
 * Defines a family of error records that carry a code, message, severity, UTC creation time and a
 * key-value context bag. Each subclass fixes its own code string and copies its specific fields
 * into Context in its constructor, so code that only sees the base Error can still read them by
 * key. Static factory methods on each subclass build common cases with a chosen message and
 * severity, sometimes adding further context through WithContext. ToString shows only code and
 * message; the context never appears in it.
 */
using System;
using System.Collections.Generic;

namespace PelleZa.Shared.Application.Errors
{
    /// <summary>
    /// Base error record for all application errors
    /// </summary>
    public abstract record Error
    {
        /// <summary>
        /// Error code for categorizing and handling specific error types
        /// </summary>
        public string Code { get; }
        
        /// <summary>
        /// Human-readable error message
        /// </summary>
        public string Message { get; }
        
        /// <summary>
        /// Error severity level
        /// </summary>
        public ErrorSeverity Severity { get; }
        
        /// <summary>
        /// Timestamp when the error occurred
        /// </summary>
        public DateTimeOffset Timestamp { get; }
        
        /// <summary>
        /// Additional context information about the error
        /// </summary>
        public Dictionary<string, object> Context { get; }
        
        /// <summary>
        /// Code and message are required; Timestamp records when this object was built, in UTC, and
        /// Context starts empty.
        /// </summary>
        protected Error(string code, string message, ErrorSeverity severity)
        {
            Code = code ?? throw new ArgumentNullException(nameof(code));
            Message = message ?? throw new ArgumentNullException(nameof(message));
            Severity = severity;
            Timestamp = DateTimeOffset.UtcNow;
            Context = new Dictionary<string, object>();
        }
        
        /// <summary>
        /// Entries are copied into the fresh dictionary rather than keeping the caller's, so later
        /// changes to either dictionary do not reach the other.
        /// </summary>
        protected Error(string code, string message, ErrorSeverity severity, Dictionary<string, object> context) 
            : this(code, message, severity)
        {
            foreach (var kvp in context)
            {
                Context[kvp.Key] = kvp.Value;
            }
        }
        
        /// <summary>
        /// Adds context information to the error
        /// </summary>
        public virtual Error WithContext(string key, object value)
        {
            // Adds or overwrites the key on this same instance and returns it for chaining; the
            // return type is Error, so the factories below call it as a statement and return their
            // own typed variable.
            Context[key] = value;
            return this;
        }

        /// <summary>
        /// Returns string representation of the error
        /// </summary>
        public sealed override string ToString()
        {
            // Example: "DATABASE_ERROR: Failed to establish database connection".
            return $"{Code}: {Message}";
        }
    }
    
    /// <summary>
    /// Database operation error
    /// </summary>
    public record DatabaseError : Error
    {
        /// <summary>
        /// The database operation that failed
        /// </summary>
        public string Operation { get; }
        
        /// <summary>
        /// Table or entity name involved in the error
        /// </summary>
        public string? TableName { get; }
        
        /// <summary>
        /// Entity ID involved in the error
        /// </summary>
        public int? EntityId { get; }
        
        /// <summary>
        /// Operation is required and mirrored into Context under "Operation"; severity defaults to
        /// High.
        /// </summary>
        public DatabaseError(string operation, string message, ErrorSeverity severity = ErrorSeverity.High)
            : base("DATABASE_ERROR", message, severity)
        {
            Operation = operation ?? throw new ArgumentNullException(nameof(operation));
            Context["Operation"] = operation;
        }
        
        /// <summary>
        /// Runs the basic constructor first, then adds TableName and EntityId to Context only when
        /// they are supplied, so absent values leave no key at all.
        /// </summary>
        public DatabaseError(string operation, string message, string tableName, int? entityId = null, ErrorSeverity severity = ErrorSeverity.High)
            : this(operation, message, severity)
        {
            TableName = tableName;
            EntityId = entityId;
            
            if (tableName != null)
            {
                Context["TableName"] = tableName;
            }
            
            if (entityId.HasValue)
            {
                Context["EntityId"] = entityId.Value;
            }
        }
        
        /// <summary>
        /// Creates a connection-related database error
        /// </summary>
        public static DatabaseError ConnectionFailed(string connectionString)
        {
            // Critical severity; Context receives Operation "Connection" plus the given connection
            // string with any password entry removed.
            var error = new DatabaseError("Connection", "Failed to establish database connection", ErrorSeverity.Critical);
            error.WithContext("ConnectionString", RedactConnectionString(connectionString));
            return error;
        }
        
        private static string RedactConnectionString(string connectionString)
        {
            try
            {
                var builder = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = connectionString };
                builder.Remove("Password");
                builder.Remove("Pwd");
                return builder.ConnectionString;
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
        }
        
        /// <summary>
        /// Creates a query-related database error
        /// </summary>
        public static DatabaseError QueryFailed(string operation, Exception innerException)
        {
            // The message embeds the inner exception's message, while Context keeps only its type
            // name, such as InvalidOperationException, not the exception object itself.
            var error = new DatabaseError(operation, $"Database query failed: {innerException.Message}", ErrorSeverity.High);
            error.WithContext("InnerException", innerException.GetType().Name);
            return error;
        }
        
        /// <summary>
        /// Creates a constraint violation error
        /// </summary>
        public static DatabaseError ConstraintViolation(string operation, string constraintName)
        {
            // Medium severity, lower than other database failures; the constraint name appears
            // both in the message and under "ConstraintName".
            var error = new DatabaseError(operation, $"Database constraint violation: {constraintName}", ErrorSeverity.Medium);
            error.WithContext("ConstraintName", constraintName);
            return error;
        }
    }
    
    /// <summary>
    /// Steam API operation error
    /// </summary>
    public record SteamApiError : Error
    {
        /// <summary>
        /// HTTP status code from the Steam API response
        /// </summary>
        public System.Net.HttpStatusCode? StatusCode { get; }
        
        /// <summary>
        /// Workshop ID involved in the failed operation
        /// </summary>
        public ulong? WorkshopId { get; }
        
        /// <summary>
        /// API endpoint that was called
        /// </summary>
        public string Endpoint { get; }
        
        /// <summary>
        /// Endpoint is required; the status code goes into Context as its integer value, so
        /// TooManyRequests is stored as 429, and absent optional values add no key.
        /// </summary>
        public SteamApiError(string endpoint, string message, 
            System.Net.HttpStatusCode? statusCode = null, ulong? workshopId = null,
            ErrorSeverity severity = ErrorSeverity.Medium)
            : base("STEAM_API_ERROR", message, severity)
        {
            Endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            StatusCode = statusCode;
            WorkshopId = workshopId;
            
            Context["Endpoint"] = endpoint;
            if (statusCode.HasValue)
            {
                Context["StatusCode"] = (int)statusCode.Value;
            }
            if (workshopId.HasValue)
            {
                Context["WorkshopId"] = workshopId.Value;
            }
        }
        
        /// <summary>
        /// Creates an error for rate limiting
        /// </summary>
        public static SteamApiError RateLimited(string endpoint, TimeSpan retryAfter)
        {
            var error = new SteamApiError(endpoint, "Steam API rate limit exceeded", 
                System.Net.HttpStatusCode.TooManyRequests);
            // Stored as total seconds in a double, so a wait of one and a half minutes is recorded
            // as 90.
            error.WithContext("RetryAfter", retryAfter.TotalSeconds);
            return error;
        }
        
        /// <summary>
        /// Creates an error for workshop item not found
        /// </summary>
        public static SteamApiError WorkshopNotFound(ulong workshopId)
        {
            // Fixed endpoint name, no status code and Low severity; the ID is both in the message
            // and under "WorkshopId".
            return new SteamApiError("PublishedFileDetails", 
                $"Workshop item {workshopId} not found", 
                workshopId: workshopId, 
                severity: ErrorSeverity.Low);
        }
        
        /// <summary>
        /// Creates an error for network connectivity issues
        /// </summary>
        public static SteamApiError NetworkError(string endpoint, Exception innerException)
        {
            // No status code is set, so Context holds only Endpoint and InnerException, the
            // exception's type name; severity is High.
            var error = new SteamApiError(endpoint, $"Network error accessing Steam API: {innerException.Message}", 
                severity: ErrorSeverity.High);
            error.WithContext("InnerException", innerException.GetType().Name);
            return error;
        }
    }
    
    /// <summary>
    /// Mod operation error
    /// </summary>
    public record ModError : Error
    {
        /// <summary>
        /// Workshop ID of the mod
        /// </summary>
        public ulong WorkshopId { get; }
        
        /// <summary>
        /// Name of the mod (if available)
        /// </summary>
        public string ModName { get; }
        
        /// <summary>
        /// The mod operation that failed
        /// </summary>
        public ModOperation Operation { get; }
        
        /// <summary>
        /// Unlike the other subclasses, the workshop ID is not optional and the mod name must be
        /// non-null; the operation is stored in Context as its enum name.
        /// </summary>
        public ModError(ModOperation operation, ulong workshopId, string modName, string message,
            ErrorSeverity severity = ErrorSeverity.Medium)
            : base("MOD_ERROR", message, severity)
        {
            Operation = operation;
            WorkshopId = workshopId;
            ModName = modName ?? throw new ArgumentNullException(nameof(modName));
            
            Context["Operation"] = operation.ToString();
            Context["WorkshopId"] = workshopId;
            Context["ModName"] = modName;
        }
        
        /// <summary>
        /// Creates a download error
        /// </summary>
        public static ModError DownloadFailed(ulong workshopId, string modName, string reason)
        {
            // The reason text is embedded in the message only; Context gets Operation, WorkshopId
            // and ModName from the constructor.
            return new ModError(ModOperation.Download, workshopId, modName, 
                $"Failed to download mod: {reason}", ErrorSeverity.Medium);
        }
        
        /// <summary>
        /// Creates an update error
        /// </summary>
        public static ModError UpdateFailed(ulong workshopId, string modName, string reason)
        {
            // Same shape as DownloadFailed with the Update operation and a different message
            // prefix.
            return new ModError(ModOperation.Update, workshopId, modName,
                $"Failed to update mod: {reason}", ErrorSeverity.Medium);
        }
        
        /// <summary>
        /// Creates a validation error
        /// </summary>
        public static ModError ValidationFailed(ulong workshopId, string modName, string reason)
        {
            // Same shape again with the Validate operation; all three mod factories use Medium
            // severity.
            return new ModError(ModOperation.Validate, workshopId, modName,
                $"Mod validation failed: {reason}", ErrorSeverity.Medium);
        }
    }
    
    /// <summary>
    /// Server operation error
    /// </summary>
    public record ServerError : Error
    {
        /// <summary>
        /// Server ID involved in the error
        /// </summary>
        public int? ServerId { get; }
        
        /// <summary>
        /// Server name
        /// </summary>
        public string? ServerName { get; }
        
        /// <summary>
        /// The server operation that failed
        /// </summary>
        public ServerOperation Operation { get; }
        
        /// <summary>
        /// Every identifying field is optional; the operation always goes into Context by name, and
        /// server ID and name only when present.
        /// </summary>
        public ServerError(ServerOperation operation, string message, 
            int? serverId = null, string? serverName = null,
            ErrorSeverity severity = ErrorSeverity.Medium)
            : base("SERVER_ERROR", message, severity)
        {
            Operation = operation;
            ServerId = serverId;
            ServerName = serverName;
            
            Context["Operation"] = operation.ToString();
            if (serverId.HasValue)
            {
                Context["ServerId"] = serverId.Value;
            }
            if (serverName != null)
            {
                Context["ServerName"] = serverName;
            }
        }
        
        /// <summary>
        /// Creates a launch failure error
        /// </summary>
        public static ServerError LaunchFailed(int serverId, string serverName, string reason)
        {
            // High severity, above query failures; both ID and name end up in Context.
            return new ServerError(ServerOperation.Launch, $"Failed to launch server: {reason}", 
                serverId, serverName, ErrorSeverity.High);
        }
        
        /// <summary>
        /// Creates a query failure error
        /// </summary>
        public static ServerError QueryFailed(int serverId, string serverName, string reason)
        {
            return new ServerError(ServerOperation.Query, $"Failed to query server: {reason}", 
                serverId, serverName, ErrorSeverity.Medium);
        }
        
        /// <summary>
        /// Creates a server not found error
        /// </summary>
        public static ServerError NotFound(int serverId)
        {
            // Uses the Query operation and passes no name, so Context holds only Operation and
            // ServerId; severity is Low.
            return new ServerError(ServerOperation.Query, $"Server with ID {serverId} not found", 
                serverId, severity: ErrorSeverity.Low);
        }
    }
}
