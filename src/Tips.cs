using System;
using System.Linq;

namespace LorraVia;

/// <summary>After a few dictations, show one small idea at a time. Never twice per day.</summary>
public static class Tips
{
    // How many completed dictations to have seen before each tip is relevant.
    public static readonly int[] After = { 3, 6, 10, 15 };

    /// <summary>Bump the dictation count and return the tip to show, if one is due.</summary>
    public static string? Next(LorraVia.Storage.Settings settings, string talkKey, string freeKey, string actionsKey, DateTimeOffset now)
    {
        // The count grows even while tips are off, so turning them on later can make several tips
        // due at once.
        settings.CompletedDictations++;
        if (!settings.TipsEnabled) return null;
        // The cast to int? lets FirstOrDefault return null rather than 0 when nothing is due.
        // Thresholds are taken in ascending order, so tips that are due together come out one per
        // call.
        var next = After.Where(t => settings.CompletedDictations >= t && !settings.TipsShown.Contains(t)).Select(t => (int?)t).FirstOrDefault();
        if (next is null) return null;
        // The pause is shared with Contextual through LastTipAt. A tip held back here is not
        // marked shown, so a later dictation offers it again.
        if (settings.LastTipAt is { } last && now - last < TimeSpan.FromHours(24)) return null;
        settings.TipsShown.Add(next.Value);
        settings.LastTipAt = now;
        return Text(next.Value, talkKey, freeKey, actionsKey);
    }

    /// <summary>
    /// Context-triggered tips: one-time, shared 24h pacing, no counter needed.
    /// </summary>
    public static string? Contextual(LorraVia.Storage.Settings settings, string id, string freeKey, DateTimeOffset now)
    {
        if (!settings.TipsEnabled || settings.ContextTipsShown.Contains(id)) return null;
        if (settings.LastTipAt is { } last && now - last < TimeSpan.FromHours(24)) return null;

        var text = id switch
        {
            // A record that runs long: remind them hands-free exists.
            "long-hold" => "Long one? Press " + freeKey + " to talk hands-free, no holding.",
            // They ran out of credits.
            "credits" => "You are out of Summer credits. Top up or upgrade to keep dictating; your recordings are kept.",
            _ => null,
        };
        // An unknown id changes nothing, so it does not use up the day's tip.
        if (text is null) return null;

        settings.ContextTipsShown.Add(id);
        settings.LastTipAt = now;
        return text;
    }

    /// <summary>
    /// Any number other than 3, 6 or 10, such as 15, gets the last text.
    /// </summary>
    public static string Text(int n, string talkKey, string freeKey, string actionsKey) => n switch
    {
        3 => "Talking hands-free with " + freeKey + "? Hold Ctrl and draw on the screen. Each mark adds a screenshot to your words.",
        6 => $"Select text in any app and press {talkKey} + {actionsKey} for actions: rewrite, translate, or send it to Summer.",
        10 => "Hold " + talkKey + " + Shift to ask Summer's agent instead of typing.",
        _ => "Playing your game? Press " + talkKey + " + Shift + Space, say what is wrong and circle it with Control. It goes to your game's agent.",
    };
}
