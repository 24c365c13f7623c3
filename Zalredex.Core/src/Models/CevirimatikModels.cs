using System.Text.Json.Serialization;

namespace Zalredex.Core.Models;

/// <summary>
/// A Cevirimatik board row: a source string plus its approved,
/// pending and machine-flagged translation texts, as
/// <c>GET /api/cevirimatik/strings</c> emits it. Field names match
/// that wire output 1:1.
/// </summary>
public sealed record CevirimatikRow
{
    /// <summary>The source string's id.</summary>
    [JsonPropertyName("id")]
    public required long Id { get; init; }

    /// <summary>The source-language text (the <c>String</c> row).</summary>
    [JsonPropertyName("sourceText")]
    public string SourceText { get; init; } = "";

    /// <summary>Reading context for the source string.</summary>
    [JsonPropertyName("context")]
    public string? Context { get; init; }

    /// <summary>
    /// The committed translation — <see langword="null"/> when nothing
    /// is approved yet. <see cref="ApprovedIsHuman"/> marks who
    /// committed it.
    /// </summary>
    [JsonPropertyName("approvedText")]
    public string? ApprovedText { get; init; }

    /// <summary>
    /// Whether <see cref="ApprovedText"/> was committed by a human
    /// editor ("Resmi, insan gözünden geçmiş"); <see langword="false"/>
    /// alongside a non-null <see cref="ApprovedText"/> means a bot
    /// committed it, which resolves to the Machine state instead.
    /// </summary>
    [JsonPropertyName("approvedIsHuman")]
    public required bool ApprovedIsHuman { get; init; }

    /// <summary>The row's pending (not-yet-approved) suggestion text.</summary>
    [JsonPropertyName("suggestedText")]
    public string? SuggestedText { get; init; }

    /// <summary>
    /// Machine-Translation-flagged text. Carried in the model, and in
    /// <see cref="DisplayText"/> / state resolution.
    /// </summary>
    [JsonPropertyName("machineText")]
    public string? MachineText { get; init; }

    /// <summary>Pending-suggestion count; <c>0</c> means no suggestion is in flight.</summary>
    [JsonPropertyName("suggestionCount")]
    public required int SuggestionCount { get; init; }

    /// <summary>The caller's own pending suggestion text, or <see langword="null"/>.</summary>
    [JsonPropertyName("userSuggestionText")]
    public string? UserSuggestionText { get; init; }

    /// <summary>
    /// The caller's suggestion's moderation state: <see langword="true"/>
    /// approved, <see langword="false"/> rejected, <see langword="null"/>
    /// still pending.
    /// </summary>
    [JsonPropertyName("userSuggestionApproved")]
    public bool? UserSuggestionApproved { get; init; }

    /// <summary>
    /// The caller's suggestion's row-level admin state — the wire's
    /// <c>userSuggestionStatus</c>, one of <c>"pending"</c>,
    /// <c>"approved"</c>, <c>"rejected"</c>, or <c>"closed"</c>. Distinct
    /// from <see cref="UserSuggestionApproved"/>, which cannot represent
    /// <c>closed</c> at all.
    /// </summary>
    [JsonPropertyName("userSuggestionStatus")]
    public string? UserSuggestionStatus { get; init; }

    // === Derived ======================================================

    /// <summary>
    /// Display-text precedence: approved text, else the row's pending
    /// suggestion, else Machine-Translation-flagged text.
    /// </summary>
    public string? DisplayText =>
        ApprovedText ?? SuggestedText ?? MachineText;

    /// <summary>
    /// <see cref="SourceText"/> reflowed to a single line, clamped at
    /// 240 chars.
    /// </summary>
    [JsonIgnore]
    public string? SourcePreview => TextPreview.OneLine(SourceText, 240);

    /// <summary>
    /// <see cref="DisplayText"/> reflowed to a single line, clamped at
    /// 240 chars; <see langword="null"/> when there is no display text.
    /// </summary>
    [JsonIgnore]
    public string? DisplayPreview =>
        DisplayText is { } displayText ? TextPreview.OneLine(displayText, 240) : null;

    /// <summary>
    /// The row's commit tier — not a wire field. Note a row with non-null
    /// <see cref="ApprovedText"/> but <c>ApprovedIsHuman=false</c>
    /// resolves to <see cref="CevirimatikRowState.Machine"/>, not
    /// Approved.
    /// </summary>
    public CevirimatikRowState State =>
        ApprovedText is not null && ApprovedIsHuman
            ? CevirimatikRowState.Approved
            : SuggestedText is not null
                ? CevirimatikRowState.Pending
                : MachineText is null && ApprovedText is null
                    ? CevirimatikRowState.Empty
                    : CevirimatikRowState.Machine;
}

/// <summary>
/// Response wrapper for <c>GET /api/cevirimatik/strings</c> — an
/// <b>array</b> of <see cref="CevirimatikRow"/> plus pagination data.
/// </summary>
public sealed record CevirimatikStringsResponse
{
    /// <summary>
    /// The rows. Defaults to an empty array (never <see langword="null"/>)
    /// rather than making this nullable — callers treat "no rows" and
    /// "empty" identically, so giving consumers one branch less to miss
    /// is cheaper than a nullable unwrap at every read site.
    /// </summary>
    [JsonPropertyName("strings")]
    public CevirimatikRow[] Strings { get; init; } = [];

    /// <summary>
    /// More rows exist beyond this batch — <see langword="false"/> on
    /// the final batch.
    /// </summary>
    [JsonPropertyName("hasMore")]
    public bool HasMore { get; init; }

    /// <summary>Continuation cursor for fetching the next batch.</summary>
    [JsonPropertyName("nextAfter")]
    public long? NextAfter { get; init; }
}

/// <summary>
/// One translation suggestion on a Cevirimatik row.
/// </summary>
public sealed record CevirimatikSuggestion
{
    /// <summary>
    /// The suggestion's id.
    /// </summary>
    [JsonPropertyName("id")]
    public required long Id { get; init; }

    /// <summary>The suggestion's translated text.</summary>
    [JsonPropertyName("text")]
    public string Text { get; init; } = "";

    /// <summary><c>votesUp - votesDown</c>.</summary>
    [JsonPropertyName("voteScore")]
    public required int VoteScore { get; init; }

    /// <summary>
    /// Read from the wire rather than summed here, so nothing in this type keeps VoteScore equal to
    /// VotesUp minus VotesDown; 7 up and 2 down should arrive with a score of 5. Being required, a
    /// payload without votesUp fails deserialization instead of defaulting to 0.
    /// </summary>
    [JsonPropertyName("votesUp")]
    public required int VotesUp { get; init; }

    /// <summary>
    /// Subtracted from VotesUp in VoteScore, so 3 up and 4 down should arrive with a score of -1.
    /// Required, like VotesUp.
    /// </summary>
    [JsonPropertyName("votesDown")]
    public required int VotesDown { get; init; }

    /// <summary>
    /// <c>"upvote"</c>, <c>"downvote"</c>, or <see langword="null"/> —
    /// the caller's own vote on this suggestion. See
    /// <see cref="UpvotedByMe"/>/<see cref="DownvotedByMe"/>.
    /// </summary>
    [JsonPropertyName("userVote")]
    public string? UserVote { get; init; }

    /// <summary>Whether the suggestion is approved.</summary>
    [JsonPropertyName("isApproved")]
    public required bool IsApproved { get; init; }

    /// <summary>Whether the suggestion is the row's Machine-Translation text.</summary>
    [JsonPropertyName("isMachineTranslation")]
    public required bool IsMachineTranslation { get; init; }

    /// <summary>
    /// When the suggestion was created; null when the field is absent or null. System.Text.Json
    /// reads only ISO 8601 timestamps into a DateTimeOffset, so a string in any other format fails
    /// deserialization of the whole record.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTimeOffset? CreatedAt { get; init; }

    /// <summary>
    /// The author's username; null when the wire omits it, so a caller showing it needs its own
    /// fallback.
    /// </summary>
    [JsonPropertyName("username")]
    public string? Username { get; init; }

    /// <summary>
    /// The author's role as the raw wire string, with no mapping to a fixed set, so unrecognized
    /// values pass through unchanged; null when absent.
    /// </summary>
    [JsonPropertyName("role")]
    public string? Role { get; init; }

    /// <summary>The suggestion's author's avatar URL.</summary>
    [JsonPropertyName("avatarUrl")]
    public string? AvatarUrl { get; init; }

    /// <summary>
    /// The author's level. Required, so a payload that omits level or sends null for it throws
    /// during deserialization, whereas a missing isMine just leaves IsMine false.
    /// </summary>
    [JsonPropertyName("level")]
    public required int Level { get; init; }

    /// <summary>
    /// Whether the suggestion was written by the caller.
    /// </summary>
    [JsonPropertyName("isMine")]
    public bool IsMine { get; init; }

    /// <summary>
    /// <b>Computed</b>, never deserialized — whether the caller's vote
    /// on this suggestion is an upvote.
    /// </summary>
    public bool UpvotedByMe => UserVote == "upvote";

    /// <summary>
    /// <b>Computed</b>, the downvote counterpart of
    /// <see cref="UpvotedByMe"/> — see that member's note.
    /// </summary>
    public bool DownvotedByMe => UserVote == "downvote";
}

/// <summary>
/// One surrounding context line from <c>GET /api/cevirimatik/context-for-string</c>.
/// </summary>
public sealed record CevirimatikContextLine
{
    /// <summary>
    /// The context line's id.
    /// </summary>
    [JsonPropertyName("id")]
    public required long Id { get; init; }

    /// <summary>The context line's source text, unchanged.</summary>
    [JsonPropertyName("sourceText")]
    public string SourceText { get; init; } = "";

    /// <summary>
    /// The position's raw wire value, unchanged —
    /// <c>"preceding"</c> or <c>"following"</c>.
    /// </summary>
    [JsonPropertyName("position")]
    public string Position { get; init; } = "";

    /// <summary>
    /// <see langword="true"/> only when <see cref="Position"/> is
    /// exactly <c>"preceding"</c>; every other value, including an
    /// unrecognized one, yields <see langword="false"/>.
    /// </summary>
    public bool IsBefore => Position == "preceding";
}
