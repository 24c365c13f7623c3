/*
 * Groups an install record, translation summary and game name; all three must be set when created.
 */
using Zalredex.Core;
using Zalredex.Core.Models;

namespace Zalredex.App.Services;

public sealed record PendingTranslationUpdate
{
    public required InstallRecord Install { get; init; }
    public required TranslationSummary Translation { get; init; }
    public required string GameName { get; init; }
}
