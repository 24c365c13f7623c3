using System;

namespace Zalredex.Core.Models;

/// <summary>Yorum beğeni/beğenmeme anahtar dansını hesaplar: aynı bayrağa
/// tekrar basmak geri alır; karşı bayrak iki sayacı birden değiştirir.</summary>
public static class CommentReaction
{
    /// <param name="mine">"like" | "dislike" | null.</param>
    /// <param name="reaction">"like" | "dislike".</param>
    /// <returns>Yeni beğeni sayısı, beğenmeme sayısı ve kullanıcının tepkisi.</returns>
    public static (int Likes, int Dislikes, string? Mine) Toggle(
        int likes, int dislikes, string? mine, string reaction)
    {
        ArgumentNullException.ThrowIfNull(reaction);
        // Pressing the same reaction again undoes it and clears Mine; counts never drop below
        // zero.
        if (string.Equals(mine, reaction, StringComparison.Ordinal))
            return reaction == "like"
                ? (Math.Max(0, likes - 1), dislikes, null)
                : (likes, Math.Max(0, dislikes - 1), null);

        // Switching drops the old reaction before adding the new one, e.g. (5, 2, "like") plus
        // "dislike" gives (4, 3, "dislike").
        if (mine == "like") likes = Math.Max(0, likes - 1);
        if (mine == "dislike") dislikes = Math.Max(0, dislikes - 1);
        return reaction == "like" ? (likes + 1, dislikes, reaction) : (likes, dislikes + 1, reaction);
    }
}
