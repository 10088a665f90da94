/*
 * Declares an empty internal class that has no members.
 */
namespace PelleZa.Resources.Localization;

internal class TranslationResource
{ }
