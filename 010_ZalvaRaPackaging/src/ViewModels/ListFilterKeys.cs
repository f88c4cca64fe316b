using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZalvaRa.Packaging.Api;
using ZalvaRa.Packaging.Enrollment;
using ZalvaRa.Packaging.Services;

namespace ZalvaRa.Packaging.ViewModels;

/// <remarks>
/// Keys of the list filters. Kept apart from the literals so a typo shows up
/// here rather than as a filter that silently matches nothing.
/// </remarks>
public static class ListFilterKeys
{
    public const string All = "all";
    public const string Active = "active";
    public const string Disabled = "disabled";
    /// <summary>
    /// Uses a hyphen; the key must match this text exactly to select the filter.
    /// </summary>
    public const string ToFix = "to-fix";
}
