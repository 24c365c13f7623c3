using Zalredex.Core;
using Zalredex.Install.Personal;

namespace Zalredex.App.Services;

/// <summary>
/// No member is required; omitted members keep their defaults: null, zero, false and the enum's
/// default.
/// </summary>
public sealed record PersonalPatchInfo
{
    public InstallRecord? Install { get; init; }
    public int SuggestionCount { get; init; }
    public bool Supported { get; init; }
    public PersonalPatchStatus Active { get; init; }
}
