namespace NG.Launcher;

/// <summary>Тексти активності Discord (rpc_*): персонаж і заняття з /api/presence/mine, інакше «У грі».</summary>
public static class PresenceFormat
{
    /// <summary>null — подробиць немає (гра мовчить або портал недоступний): лише загальне «У грі».</summary>
    public static PresenceText? Format(PresenceMine? m)
    {
        if (m is not { Ok: true, Active: true }) return null;
        if (string.IsNullOrEmpty(m.Name)) return new(Loc.T("rpc_select"), Loc.T("rpc_state"));
        // у підземеллі, на полі бою чи арені — їхня назва; інакше зона й заняття
        if (m.Activity is "dungeon" or "battlefield" or "arena" && !string.IsNullOrEmpty(m.Place))
            return new(Loc.F("rpc_char", m.Name, m.Level), Loc.F("rpc_" + m.Activity, m.Place));
        var act = Loc.T("rpc_act_" + m.Activity);
        var state = string.Join(" · ", new[] { m.Zone, act == "rpc_act_" + m.Activity ? null : act }.Where(s => !string.IsNullOrEmpty(s)));
        return new(Loc.F("rpc_char", m.Name, m.Level), state.Length > 0 ? state : Loc.T("rpc_state"));
    }

    /// <summary>Активність для SET_ACTIVITY: подробиці (або «У грі» · «Сервер NG») і таймер від старту гри.</summary>
    public static object Activity(PresenceText? detail, DateTime startedUtc) => new
    {
        details = detail?.Details ?? Loc.T("rpc_details"),
        state = detail?.State ?? Loc.T("rpc_state"),
        timestamps = new { start = (long)(startedUtc - DateTime.UnixEpoch).TotalSeconds },
    };
}
