using System.Diagnostics.CodeAnalysis;

namespace ZalvaRa.Core.Deployment;

/// <summary>
/// Result of reading one deployment package end to end (file, branding, or drag-and-drop).
/// </summary>
/// <list type="table">
///   <listheader>
///     <term>Content</term>
///     <description>The decoded package on success; null when <see cref="Error" /> is set.</description>
///   </listheader>
///   <item>
///     <term>Error</term>
///     <description>A stable machine-readable code; REF-DEPLOYMENT.md §5.</description>
///   </item>
///   <item>
///     <term>Detail</term>
///     <description>Human-readable detail for that code.</description>
///   </item>
///   <item>
///     <term>Issues</term>
///     <description>Structured diagnostics; empty for whole-package failures.</description>
///   </item>
/// </list>
public sealed record DeploymentReadResult(
	DeploymentContent? Content,
	string? Error,
	string? Detail,
	IReadOnlyList<DeploymentIssue> Issues)
{
	/// <summary>
	/// Both conditions are checked, so a record built with a decoded package and an error code
	/// still counts as failed. When true, Content is known non-null, so callers may use it without
	/// a null check.
	/// </summary>
	[MemberNotNullWhen(true, nameof(Content))]
	public bool Succeeded => Content is not null && Error is null;

	/// <summary>
	/// Builds a failure result. Whole-package failures carry no <see cref="Issues" />.
	/// </summary>
	public static DeploymentReadResult Fail(string error, string detail, IReadOnlyList<DeploymentIssue>? issues = null)
		=> new(null, error, detail, issues ?? []);
}
