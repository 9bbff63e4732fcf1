// Stand-in for Nakama's matchmaker: tickets (solo or party) with a query over properties.*; a group forms when every ticket's query accepts every other ticket.
using System.Globalization;
using System.Text.Json.Nodes;

namespace NakamaServer;

sealed class Ticket
{
    public string Id;
    public Conn Owner;
    public Party Party;
    public List<Conn> Members;
    public Query Query;
    public int Min, Max, Multiple;
    public Dictionary<string, string> Str;
    public Dictionary<string, double> Num;
    public int Size => Members.Count;

    public JsonObject UserEntry(Conn member) => new()
    {
        ["presence"] = member.Presence(), ["string_properties"] = J.Obj(Str), ["numeric_properties"] = J.Obj(Num),
    };
}

sealed class Matchmaker(Hub hub)
{
    const int MaxTicketsPerSession = 3;   // Nakama's matchmaker.max_tickets default
    readonly List<Ticket> _pool = new();  // oldest first

    public Ticket Add(Conn owner, Party party, JsonObject m)
    {
        int min = (int)(J.Num(m, "min_count") ?? 0), max = (int)(J.Num(m, "max_count") ?? 0);
        int multiple = (int)(J.Num(m, "count_multiple") ?? 1);
        var members = party != null ? party.Members.ToList() : new List<Conn> { owner };
        if (min < 2) throw new NakamaError(400, 3, "Invalid minimum count, must be >= 2.");
        if (max < min) throw new NakamaError(400, 3, "Invalid maximum count, must be >= minimum count.");
        if (multiple < 1) throw new NakamaError(400, 3, "Invalid count multiple, must be >= 1.");
        if (members.Count > max) throw new NakamaError(400, 3, "Party size exceeds the maximum count.");
        var strProps = J.StrMap(m, "string_properties");
        // Nakama's matchmaker has no game modes or teams, so it makes no such check; this stub
        // rejects a party that is bigger than the team size of the mode named in the ticket's
        // string properties.
        if (Teams.TeamSize(strProps.GetValueOrDefault("mode")) is int teamSize && members.Count > teamSize)
            throw new NakamaError(400, 3, $"{strProps["mode"]} has {teamSize} per team - a party of {members.Count} is too big.");
        if (_pool.Count(t => party != null ? t.Party == party : t.Party == null && t.Owner == owner) >= MaxTicketsPerSession)
            throw new NakamaError(400, 3, "Too many matchmaker tickets.");
        Query query;
        try { query = Query.Parse(J.Str(m, "query")); }
        catch (FormatException e) { throw new NakamaError(400, 3, $"Invalid matchmaker query: {e.Message}"); }

        var ticket = new Ticket
        {
            Id = Guid.NewGuid().ToString(), Owner = owner, Party = party, Members = members, Query = query,
            Min = min, Max = max, Multiple = multiple, Str = strProps, Num = J.NumMap(m, "numeric_properties"),
        };
        _pool.Add(ticket);
        Hub.Log($"ticket {ticket.Id} by {owner.User.Username}{(party != null ? $" for a party of {members.Count}" : "")}: '{J.Str(m, "query")}' count {min}-{max}");
        return ticket;
    }

    public void Remove(string ticketId, Conn owner, Party party)
    {
        int removed = _pool.RemoveAll(t => t.Id == ticketId && (party != null ? t.Party == party : t.Party == null && t.Owner == owner));
        if (removed == 0) throw new NakamaError(400, 3, "Matchmaker ticket not found.");
        Hub.Log($"ticket {ticketId} removed");
    }

    public void RemoveSession(Conn conn) => _pool.RemoveAll(t => t.Party == null && t.Owner == conn);

    public void RemoveParty(Party party) => _pool.RemoveAll(t => t.Party == party);

    /// <summary>Forms every group it can, oldest tickets first, and hands each to the match handler.</summary>
    public void Process()
    {
        for (bool formed = true; formed;)
        {
            formed = false;
            foreach (var anchor in _pool)
            {
                var group = Form(anchor);
                if (group == null) continue;
                _pool.RemoveAll(group.Contains);
                hub.Rules.CreateMatch(group);
                formed = true;
                break;
            }
        }
    }

    List<Ticket> Form(Ticket anchor)
    {
        var candidates = _pool.Where(t => t != anchor && Compatible(anchor, t)).ToList();
        var chosen = new List<Ticket> { anchor };
        List<Ticket> best = null;
        int budget = 20000;

        bool Search(int from)
        {
            if (--budget < 0) return false;
            int total = chosen.Sum(t => t.Size), lo = chosen.Max(t => t.Min), hi = chosen.Min(t => t.Max);
            if (total > hi) return false;
            // Nakama forms a group from counts and queries alone. This stub also needs
            // Teams.Assign to seat the whole group, and the search gives up after a fixed step
            // budget, so the best group found before that point is the one returned.
            bool fits = total >= lo && chosen.All(t => total % t.Multiple == 0) && Teams.Assign(chosen) != null;
            if (fits && total == hi) { best = chosen.ToList(); return true; }
            if (fits && (best == null || total > best.Sum(t => t.Size))) best = chosen.ToList();
            for (int i = from; i < candidates.Count; i++)
            {
                var t = candidates[i];
                if (!chosen.All(c => Compatible(c, t))) continue;
                chosen.Add(t);
                if (Search(i + 1)) return true;
                chosen.RemoveAt(chosen.Count - 1);
            }
            return false;
        }

        Search(0);
        return best;
    }

    static bool Compatible(Ticket a, Ticket b) =>
        !a.Members.Any(x => b.Members.Any(y => x.User.Id == y.User.Id)) && a.Query.Accepts(b) && b.Query.Accepts(a);
}

/// <summary>The game's modes (GameModeExtensions: ToModeKey, TeamSize, PlayerCount) and the team/slot seating of a group.</summary>
static class Teams
{
    static readonly Dictionary<string, (int teamSize, int players)> Modes = new()
    {
        ["1v1"] = (1, 2), ["2v2"] = (2, 4), ["5v5"] = (5, 10), ["FFA"] = (1, 4),
    };

    public static int? TeamSize(string modeKey) => modeKey != null && Modes.TryGetValue(modeKey, out var mode) ? mode.teamSize : null;

    public static string ModeOf(IEnumerable<Ticket> group) =>
        group.Select(t => t.Str.GetValueOrDefault("mode")).FirstOrDefault(m => m != null) ?? "";

    /// <summary>Team index per ticket (in order); a party stays on one team; null when the group cannot be seated.
    /// A mode seats PlayerCount/TeamSize teams of TeamSize (FFA: four teams of one). An unknown mode: one team per ticket.</summary>
    public static int[] Assign(List<Ticket> group)
    {
        if (!Modes.TryGetValue(ModeOf(group), out var mode))
            return Enumerable.Range(0, group.Count).ToArray();
        int teams = mode.players / mode.teamSize;
        var room = Enumerable.Repeat(mode.teamSize, teams).ToArray();
        var result = new int[group.Count];
        var order = Enumerable.Range(0, group.Count).OrderByDescending(i => group[i].Size).ToArray();

        bool Place(int k)
        {
            if (k == order.Length) return true;
            int i = order[k];
            for (int team = 0; team < teams; team++)
            {
                if (room[team] < group[i].Size) continue;
                room[team] -= group[i].Size;
                result[i] = team;
                if (Place(k + 1)) return true;
                room[team] += group[i].Size;
            }
            return false;
        }

        return Place(0) ? result : null;
    }
}

/// <summary>The query subset Nakama's matchmaker takes: space-separated terms, +must / -must-not / should,
/// field:value, field:"quoted value", field:>=n / <=n / >n / <n, and * for everything; properties.x names a ticket property.</summary>
sealed class Query
{
    enum Occur { Should, Must, MustNot }

    sealed record Term(Occur Occ, bool All, string Key, string Op, string Text, double Num, bool IsNum);

    readonly List<Term> _terms = new();

    /// <summary>
    /// Only the syntax listed above is parsed. Other Bleve query-string forms that Nakama accepts,
    /// such as regular expressions between slashes or fuzzy terms with a tilde, are not recognised
    /// here and end up compared as literal text.
    /// </summary>
    public static Query Parse(string text)
    {
        var q = new Query();
        foreach (string token in Tokens(string.IsNullOrWhiteSpace(text) ? "*" : text))
        {
            string t = token;
            var occ = t[0] == '+' ? Occur.Must : t[0] == '-' ? Occur.MustNot : Occur.Should;
            if (occ != Occur.Should) t = t[1..];
            if (t == "*") { q._terms.Add(new Term(occ, true, null, null, null, 0, false)); continue; }
            int colon = t.IndexOf(':');
            if (colon <= 0 || colon == t.Length - 1) throw new FormatException($"term '{token}'");
            string key = t[..colon], value = t[(colon + 1)..], op = "=";
            if (key.StartsWith("properties.")) key = key["properties.".Length..];
            foreach (string o in new[] { ">=", "<=", ">", "<" })
                if (value.StartsWith(o)) { op = o; value = value[o.Length..]; break; }
            int caret = value.LastIndexOf('^');   // a boost changes nothing here
            if (caret > 0 && double.TryParse(value[(caret + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                value = value[..caret];
            if (value.Length >= 2 && value[0] == '"' && value[^1] == '"') value = value[1..^1].Replace("\\\"", "\"");
            bool isNum = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double num);
            if (op != "=" && !isNum) throw new FormatException($"range '{token}' needs a number");
            q._terms.Add(new Term(occ, false, key, op, value, num, isNum));
        }
        return q;
    }

    static IEnumerable<string> Tokens(string text)
    {
        var current = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (ch == '"' && (i == 0 || text[i - 1] != '\\')) quoted = !quoted;
            if (char.IsWhiteSpace(ch) && !quoted)
            {
                if (current.Length > 0) yield return current.ToString();
                current.Clear();
            }
            else current.Append(ch);
        }
        if (current.Length > 0) yield return current.ToString();
    }

    /// <summary>Whether the other ticket's properties satisfy this query.</summary>
    public bool Accepts(Ticket other)
    {
        bool anyMust = false, anyShould = false, shouldHit = false;
        foreach (var term in _terms)
        {
            bool hit = Eval(term, other);
            switch (term.Occ)
            {
                case Occur.Must: anyMust = true; if (!hit) return false; break;
                case Occur.MustNot: if (hit) return false; break;
                default: anyShould = true; shouldHit |= hit; break;
            }
        }
        return anyMust || !anyShould || shouldHit;
    }

    static bool Eval(Term term, Ticket t)
    {
        if (term.All) return true;
        if (term.Op != "=")
        {
            if (!t.Num.TryGetValue(term.Key, out double d)) return false;
            return term.Op switch { ">=" => d >= term.Num, "<=" => d <= term.Num, ">" => d > term.Num, _ => d < term.Num };
        }
        if (t.Str.TryGetValue(term.Key, out string s)) return s == term.Text;
        return term.IsNum && t.Num.TryGetValue(term.Key, out double n) && n == term.Num;
    }
}
