/*
 * Turns a directory user into localized, read-only row values for a user picker, all computed once
 * in the constructor. A row can be chosen only when no refusal reason was found.
 */
using System.Globalization;
using ZalvaRa.Packaging.Api;
using ZalvaRa.Packaging.Resources;
namespace ZalvaRa.Packaging.ViewModels;
public sealed class DirectoryUserItemViewModel {
    public DirectoryUserItemViewModel(DirectoryUser user,CultureInfo culture) {
        ArgumentNullException.ThrowIfNull(user); User=user;
        Name=!string.IsNullOrWhiteSpace(user.DisplayName)?user.DisplayName:(user.SamAccountName??string.Empty);
        Login=user.SamAccountName??string.Empty;
        Upn=user.Upn??PackagerText.Format("Directory_NoValue",culture); Department=user.Department??string.Empty;
        IsEnabled=user.Enabled==true; StateText=PackagerText.Format(IsEnabled?"Directory_StateEnabled":"Directory_StateDisabled",culture);
        ExistingAccesses=user.ExistingAccesses??0;
        // Only the first matching reason is kept, checked in order: disabled (a null Enabled
        // counts as disabled), then missing UPN, then a UPN rejected by IsUpn.
        string? key=!IsEnabled?"Directory_ReasonDisabled":user.Upn==null?"Directory_ReasonNoUpn":!NewAccessViewModel.IsUpn(user.Upn)?"Directory_ReasonUpnRefused":null;
        Reason=key==null?string.Empty:PackagerText.Format(key,culture);
        // The reason, when present, is appended after a space.
        AccessibleName=PackagerText.Format("Directory_RowName",culture,Name,Login,StateText,ExistingAccesses)+(Reason.Length>0?" "+Reason:string.Empty);
    }
    public DirectoryUser User { get; } public string Name { get; } public string Login { get; } public string Upn { get; }
    public string Department { get; } public bool IsEnabled { get; } public string StateText { get; }
    public int ExistingAccesses { get; } public string Reason { get; }
    public bool CanChoose=>Reason.Length==0;
    public string AccessibleName { get; }
    /// <summary>
    /// Returns the type name, not user data.
    /// </summary>
    public override string ToString()=>nameof(DirectoryUserItemViewModel);
}
