namespace PelleZa.Data.Models;

/// <summary>
/// Model class representing information about a translation contributor.
/// </summary>
public class TranslationContributorInfo
{
    /// <summary>
    /// Gets or sets the contributor's name.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the contributor's email address (optional).
    /// </summary>
    public string? Email { get; set; }

    /// <summary>
    /// Gets or sets the contributor's contribution description (optional).
    /// </summary>
    public string? Contribution { get; set; }
}
