namespace PelleZa.Shared.Application.Errors;

/// <summary>
/// Error that occurs during validation operations.
/// </summary>
public record ValidationError : Error
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ValidationError"/> class.
    /// </summary>
    /// <param name="fieldName">The field that failed validation.</param>
    /// <param name="rule">The validation rule that failed.</param>
    /// <param name="message">The error message.</param>
    /// <param name="fieldValue">The field value that failed.</param>
    /// <param name="severity">The severity level.</param>
    public ValidationError(
        string fieldName,
        ValidationRule rule,
        string message,
        object? fieldValue = null,
        ErrorSeverity severity = ErrorSeverity.Low)
        : base("VALIDATION_ERROR", message, severity)
    {
        // The field name is required and is also used in the message text built by the factory
        // methods.
        FieldName = fieldName ?? throw new ArgumentNullException(nameof(fieldName));
        Rule = rule;
        FieldValue = fieldValue;

        Context["FieldName"] = fieldName;
        Context["Rule"] = rule.ToString();
        // A null value is left out of the context, so a missing value and an explicit null cannot
        // be told apart there.
        if (fieldValue != null)
        {
            // The value is stored as an object, so a value type such as an int is boxed.
            Context["FieldValue"] = fieldValue;
        }
    }

    /// <summary>
    /// Gets the field name that failed validation.
    /// </summary>
    public string FieldName { get; }

    /// <summary>
    /// Gets the field value that failed validation.
    /// </summary>
    public object? FieldValue { get; }

    /// <summary>
    /// Gets the validation rule that failed.
    /// </summary>
    public ValidationRule Rule { get; }

    /// <summary>
    /// Creates a required field validation error.
    /// </summary>
    /// <param name="fieldName">The field name.</param>
    /// <returns>A new <see cref="ValidationError"/> instance.</returns>
    public static ValidationError Required(string fieldName)
    {
        // Required errors never carry a field value.
        return new ValidationError(
            fieldName,
            ValidationRule.Required,
            $"{fieldName} is required",
            severity: ErrorSeverity.Low);
    }

    /// <summary>
    /// Creates a range validation error.
    /// </summary>
    /// <param name="fieldName">The field name.</param>
    /// <param name="value">The value.</param>
    /// <param name="min">The minimum value.</param>
    /// <param name="max">The maximum value.</param>
    /// <returns>A new <see cref="ValidationError"/> instance.</returns>
    public static ValidationError Range(string fieldName, object value, object min, object max)
    {
        // Unlike Required, this error always records the rejected value, e.g. a Port of 70000
        // against bounds 1 and 65535.
        var error = new ValidationError(
            fieldName,
            ValidationRule.Range,
            $"{fieldName} must be between {min} and {max}",
            value,
            ErrorSeverity.Low);
        // The bounds are written through WithContext on the same instance, in addition to
        // appearing in the message.
        error.WithContext("MinValue", min);
        error.WithContext("MaxValue", max);
        return error;
    }
}
