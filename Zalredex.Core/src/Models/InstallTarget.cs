namespace Zalredex.Core.Models;

/// <summary>
/// One install target of a <see cref="TranslationDetail"/>. No caller reads its fields, so none are
/// declared; JSON fields the record lacks are skipped.
/// </summary>
public sealed record InstallTarget;
