namespace PelleZa.Data;

/// <summary>
/// Resource keys (TranslationResource) of the messages shown while handling .zmb files and zmb://
/// links; the dialog helpers turn them into text.
/// </summary>
public static class LocalizationKeys
{
    /// <summary>
    /// Example: Common_Error holds the string "Common_Error", so its translation has to exist under
    /// that exact name.
    /// </summary>
    public const string Common_Error = nameof(Common_Error);
    public const string Message_ChannelAddedRelease = nameof(Message_ChannelAddedRelease);
    public const string Message_ChannelConfigServiceUnavailable = nameof(Message_ChannelConfigServiceUnavailable);
    public const string Message_ChannelFileEmptyToken = nameof(Message_ChannelFileEmptyToken);
    public const string Message_ChannelFileInvalidToken = nameof(Message_ChannelFileInvalidToken);
    public const string Message_ChannelFileMissingToken = nameof(Message_ChannelFileMissingToken);
    public const string Message_FailedToImportFile = nameof(Message_FailedToImportFile);
    public const string Message_FailedToLoadThemeFromFile = nameof(Message_FailedToLoadThemeFromFile);
    public const string Message_ImportError = nameof(Message_ImportError);
    public const string Message_ImportServiceUnavailable = nameof(Message_ImportServiceUnavailable);
    public const string Message_ImportTranslationOverwrite = nameof(Message_ImportTranslationOverwrite);
    public const string Message_InvalidGamePortInZmbUrl = nameof(Message_InvalidGamePortInZmbUrl);
    public const string Message_InvalidServerImportData = nameof(Message_InvalidServerImportData);
    public const string Message_InvalidZmbUrlFormat = nameof(Message_InvalidZmbUrlFormat);
    public const string Message_InvalidZmbUrlFormatExpected = nameof(Message_InvalidZmbUrlFormatExpected);
    /// <summary>
    /// The _Format suffix is part of the key, not a separator: the value is the whole identifier
    /// "Message_ServerImportFromUrlFailed_Format".
    /// </summary>
    public const string Message_ServerImportFromUrlFailed_Format = nameof(Message_ServerImportFromUrlFailed_Format);
    public const string Message_ServerImporterUnavailable = nameof(Message_ServerImporterUnavailable);
    public const string Message_ThemeExists = nameof(Message_ThemeExists);
    public const string Message_ThemeImportServiceUnavailable = nameof(Message_ThemeImportServiceUnavailable);
    public const string Message_ThemeImportedSuccessfully = nameof(Message_ThemeImportedSuccessfully);
    public const string Message_TranslationImportFailed = nameof(Message_TranslationImportFailed);
    public const string Message_TranslationImportServiceUnavailable = nameof(Message_TranslationImportServiceUnavailable);
    public const string Message_TranslationImportedSuccessfully = nameof(Message_TranslationImportedSuccessfully);
    public const string Message_ZmbFileTooLarge = nameof(Message_ZmbFileTooLarge);
    public const string Message_ZmbUrlTooLong = nameof(Message_ZmbUrlTooLong);
    /// <summary>
    /// Title_ keys are separate entries from the Message_ keys; a dialog that needs both a title
    /// and a body looks up two keys.
    /// </summary>
    public const string Title_ChannelAdded = nameof(Title_ChannelAdded);
    public const string Title_ImportError = nameof(Title_ImportError);
    public const string Title_ImportFailed = nameof(Title_ImportFailed);
    public const string Title_ImportSuccessful = nameof(Title_ImportSuccessful);
    public const string Title_ImportTranslation = nameof(Title_ImportTranslation);
    public const string Title_InvalidChannelFile = nameof(Title_InvalidChannelFile);
    public const string Title_ThemeExists = nameof(Title_ThemeExists);
}
