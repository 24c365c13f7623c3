namespace Zalredex.Core.Models;

/// <summary>
/// The board string of a <see cref="CevirimatikStringResponse"/>. No caller reads its fields, so
/// none are declared; JSON fields the record lacks are skipped.
/// </summary>
public sealed record CevirimatikString;
