/*
 * Each value is the nested class name, an underscore and the member name, so Codes.Rotate stands
 * for "Codes_Rotate".
 */
namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// Keys of <see cref="Resources.PackagerStrings"/> that several screens share, grouped by screen.
/// </summary>
public static class UiTexts
{
    /// <summary>
    /// Renaming a class or member here leaves its string unchanged, so the resource entry looked up
    /// stays the same.
    /// </summary>
    public static class Access
    {
        public const string ActionsFor = "Access_ActionsFor";
    }

    public static class Codes
    {
        /// <summary>
        /// Editing a value changes which resource entry is looked up, so it must match an existing
        /// key.
        /// </summary>
        public const string ApiKeyLabel = "Codes_ApiKeyLabel";
        public const string ApiKeys = "Codes_ApiKeys";
        public const string KeyActive = "Codes_KeyActive";
        public const string KeyAdminAllowed = "Codes_KeyAdminAllowed";
        public const string KeyOverlap = "Codes_KeyOverlap";
        public const string KeyPublication = "Codes_KeyPublication";
        public const string Revoke = "Codes_Revoke";
        public const string RevokeConfirm = "Codes_RevokeConfirm";
        public const string Rotate = "Codes_Rotate";
    }

    /// <summary>
    /// These keys carry the Common_ prefix, not a screen's name.
    /// </summary>
    public static class Common
    {
        public const string Cancel = "Common_Cancel";
        public const string ListSeparator = "Common_ListSeparator";
        public const string NoValue = "Common_NoValue";
    }
}
