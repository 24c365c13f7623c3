/*
 * Carries the action and optional target details of a protocol request.
 */
namespace Zalredex.App.Windows;

public sealed record ProtocolRequest
{
    public required ProtocolAction Action { get; init; }
    public string? Slug { get; init; }
    public int TranslationId { get; init; }
    public string? Game { get; init; }
    public long? StringId { get; init; }
}
