using System.Globalization;
using System.Reflection;
using System.Text;

namespace QUAROTRO.Core.Anonymize;

/// <summary>
/// Finds names by searching, the way a person does when they don't know which
/// name a person is filed under: nicknames, keyboard slips, missing or extra
/// words, different spacing, initials, and it never assumes the first word is
/// the first name.
///
/// There is no word list. The table of names in use is the list, kept in
/// memory. To find "hughes", look at the handful of names that contain
/// "hughes" and test each one — never at all the names there are.
/// </summary>
public sealed class NameMatcher
{
    // An indexed word common to most of the names has a postings list too long
    // to read in full; marking and sorting it dominates the whole search. One
    // common word is not a name anybody is looking for — search the unusual
    // words first.
    private const int MaxCandidates = 5000;

    // Handed in already read, by whoever holds the table. The search runs
    // every time a name is typed, so rereading the table on each call would be
    // the slowness this class exists to avoid; and opening the database from
    // here would make the engine depend on the host that calls it.
    public NameMatcher(IEnumerable<(string DisplayName, long PersonId)> names)
    {
        foreach (var (display, personId) in names)
        {
            var words = CoreWords(display);
            if (words.Length == 0) continue;
            // Postings hold positions in _entries, so entries are only ever appended.
            var ix = _entries.Count;
            _entries.Add((personId, words));
            // Distinct, so a name repeating a word is posted once per list.
            foreach (var w in words.Distinct(StringComparer.Ordinal))
            {
                Add(_byWord, w, ix);
                var sound = Soundex(w);
                if (sound != null) Add(_bySound, sound, ix);
                if (NickGroups.Value.TryGetValue(w, out var groups))
                    foreach (var g in groups)
                    {
                        if (!_byNickGroup.TryGetValue(g, out var list))
                            _byNickGroup[g] = list = new List<int>();
                        list.Add(ix);
                    }
            }
        }
        // Sorted once, after the table is read. A Dictionary has no order, so
        // it cannot be searched from a point; this list can be.
        // Must stay ordinal: BinarySearch and the StartsWith scans rely on this exact order.
        _sortedWords = _byWord.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray();
    }

    private readonly string[] _sortedWords;

    private readonly List<(long PersonId, string[] Words)> _entries = new();
    private readonly Dictionary<string, List<int>> _byWord =
        new(StringComparer.Ordinal);      // word -> entries containing it
    private readonly Dictionary<string, List<int>> _bySound =
        new(StringComparer.Ordinal);      // soundex -> entries
    private readonly Dictionary<int, List<int>> _byNickGroup =
        new();                            // nickname group -> entries

    private static void Add(Dictionary<string, List<int>> map, string key, int index)
    {
        if (!map.TryGetValue(key, out var list)) map[key] = list = new List<int>();
        list.Add(index);
    }

    // ----------------------------------------------------------------- lookup

    /// Names that could be what was typed, best first. Only names sharing a
    /// word with the search, one way or another, are looked at; nothing is
    /// looked at that shares nothing with it.
    public IReadOnlyList<NameMatch> Find(string query, int limit = 15)
    {
        var typed = CoreWords(query);
        if (typed.Length == 0) return Array.Empty<NameMatch>();

        // A person may be filed under more than one display name, so the best reading of any of
        // their entries stands for them.
        var best = new Dictionary<long, NameMatch>();
        foreach (var ix in Candidates(typed))
        {
            var (personId, words) = _entries[ix];
            var score = Score(typed, words);
            if (score == null) continue;
            var m = new NameMatch(personId, score.Value.Kind, score.Value.ExtraWords);
            if (!best.TryGetValue(personId, out var existing) || Better(m, existing))
                best[personId] = m;
        }
        // Exact beats a near miss wholesale: "Cathy" must not be diluted by a
        // pile of Kathys, Cathrines and Cathies that each test equal.
        IEnumerable<NameMatch> rank = best.Values;
        // When any close match exists, the looser ones are dropped entirely.
        if (best.Values.Any(m => m.IsClose)) rank = rank.Where(m => m.IsClose);
        // Lower Kind is nearer; PersonId last keeps equal results in a fixed order.
        return rank.OrderBy(m => m.Kind).ThenBy(m => m.ExtraWords).ThenBy(m => m.PersonId)
            .Take(limit).ToList();
    }

    /// <summary>
    /// Names worth offering while someone is still typing. Built from the
    /// prefix alone — never from a tree of whole words.
    /// </summary>
    public IReadOnlyList<long> Suggest(string partial, int limit = 60)
    {
        var typed = CoreWords(partial);
        // Under two letters in all would open most of the table, so nothing is offered.
        if (typed.Length == 0 || typed.Sum(w => w.Length) < 2) return Array.Empty<long>();

        // Only the longest word gathers names, as it narrows the range most; the others are tested
        // by PrefixScore.
        string head = typed.MaxBy(w => w.Length)!;
        var ids = new HashSet<int>();
        // BinarySearch gives the complement of the insertion point when the word is absent; ~i is
        // then the first word not below it, and every word with that prefix follows in one run.
        var i = Array.BinarySearch(_sortedWords, head, StringComparer.Ordinal);
        if (i < 0) i = ~i;
        // The cap is checked before each word's list is added, so ids can end a little above it.
        while (i < _sortedWords.Length && ids.Count < 20000
               && _sortedWords[i].StartsWith(head, StringComparison.Ordinal))
            ids.UnionWith(_byWord[_sortedWords[i++]]);

        var scored = new Dictionary<long, (int Words, int Extra)>();
        foreach (var ix in ids)
        {
            var (personId, words) = _entries[ix];
            var s = PrefixScore(typed, words);
            if (s == null) continue;
            if (!scored.TryGetValue(personId, out var cur) ||
                s.Value.Words > cur.Words || (s.Value.Words == cur.Words && s.Value.Extra < cur.Extra))
                scored[personId] = s.Value;
        }
        // Nothing begins with what was typed, as with a slip, so the close matches of a full
        // search are offered instead.
        if (scored.Count == 0)
            return Find(partial, limit).Where(m => m.IsClose).Select(m => m.PersonId).ToList();
        return scored.OrderByDescending(kv => kv.Value.Words).ThenBy(kv => kv.Value.Extra)
            .ThenBy(kv => kv.Key).Take(limit).Select(kv => kv.Key).ToList();
    }

    // True when every piece of the prefix matches the start of a distinct
    // name word. Longest piece first, and a whole-word fit is taken before a
    // partial one.
    private static (int Words, int Extra)? PrefixScore(string[] typed, string[] real)
    {
        var used = new bool[real.Length];
        var exact = 0;
        // Longest first, so a short piece cannot take the word a longer piece needs: for "jo john"
        // against "john jones", "john" takes john and "jo" takes jones; the other order would take
        // john for "jo" and leave "john" nothing.
        foreach (var piece in typed.OrderByDescending(w => w.Length))
        {
            var at = -1;
            for (var j = 0; j < real.Length; j++)
            {
                if (used[j] || !real[j].StartsWith(piece, StringComparison.Ordinal)) continue;
                // A whole-word fit ends the look at once; otherwise the first free partial fit is
                // kept.
                if (real[j].Length == piece.Length) { at = j; break; }
                if (at < 0) at = j;
            }
            if (at < 0) return null;
            used[at] = true;
            if (real[at].Length == piece.Length) exact++;
        }
        // Words counts pieces that fit a name word exactly; Extra counts name words nothing took.
        return (exact, used.Count(u => !u));
    }

    /// One name for a string that should name one person exactly — a payload on
    /// a tap, an argument to a command. Answers only when the name is there to
    /// be simply read.
    public NameMatch? SingleClose(string query)
    {
        var all = Find(query, int.MaxValue);
        // Two readings at Nickname or nearer are ambiguous, and a looser single match must not
        // settle it.
        var strong = all.Where(m => m.Kind <= NameMatchKind.Nickname).Take(2).ToList();
        if (strong.Count == 1) return strong[0];
        if (strong.Count > 1) return null;
        var near = all.Where(m => m.IsClose).Take(2).ToList();
        return near.Count == 1 ? near[0] : null;
    }

    /// The words of a name with titles and suffixes left out — two spellings
    /// of the same name give the same key. Nicknames are not touched: "Cathy"
    /// and "Catherine" are two names to anything that stores them, and how the
    /// search finds one from the other is the search's business, not this key's.
    public static string NameKey(string name) => string.Join(' ', CoreWords(name));

    /// <summary>
    /// The nearer Kind wins; at the same Kind, fewer leftover name words.
    /// </summary>
    private static bool Better(NameMatch a, NameMatch b)
        => a.Kind == b.Kind ? a.ExtraWords < b.ExtraWords : a.Kind < b.Kind;

    // Names that share a word with the search, nickname, sound or text alike.
    // The rarest words are read first, and a further word's names are left
    // out once they would take the candidates past MaxCandidates.
    private IEnumerable<int> Candidates(string[] typed)
    {
        // Single letters add nothing here, so a search made only of initials finds no candidates.
        var lists = typed.Where(w => w.Length > 1).Select(Postings)
            .Where(l => l.Count > 0).OrderBy(l => l.Count).ToList();
        if (lists.Count == 0) return Array.Empty<int>();
        // The rarest list is always taken whole, even past MaxCandidates.
        var acc = new HashSet<int>(lists[0]);
        foreach (var next in lists.Skip(1))
        {
            // Lists are in ascending size and acc only grows, so once one list overflows every
            // later one would too; break skips them all.
            if (acc.Count + next.Count > MaxCandidates) break;
            acc.UnionWith(next);
        }
        return acc;
    }

    // Everything one word of the search can be meant by; a word can be read
    // more than one of these ways at once.
    private HashSet<int> Postings(string word)
    {
        var set = new HashSet<int>();
        if (_byWord.TryGetValue(word, out var exact)) set.UnionWith(exact);
        if (Soundex(word) is { } sound && _bySound.TryGetValue(sound, out var like))
            set.UnionWith(like);
        if (NickGroups.Value.TryGetValue(word, out var groups))
            foreach (var g in groups)
                if (_byNickGroup.TryGetValue(g, out var kin)) set.UnionWith(kin);
        // Prefix reading needs three letters, and reads at most 200 words, not entries.
        if (word.Length >= 3)
        {
            // The end of a name is often missing before it is wrong.
            var i = Array.BinarySearch(_sortedWords, word, StringComparer.Ordinal);
            if (i < 0) i = ~i;
            for (var n = 0; i < _sortedWords.Length && n < 200
                            && _sortedWords[i].StartsWith(word, StringComparison.Ordinal);
                 i++, n++)
                set.UnionWith(_byWord[_sortedWords[i]]);
        }
        return set;
    }

    // How the search's words relate to the name's words, or null when they do
    // not relate at all. Each search word takes the nearest name word still
    // free; the match is as loose as its loosest word.
    private static (NameMatchKind Kind, int ExtraWords)? Score(string[] typed, string[] real)
    {
        var used = new bool[real.Length];
        var worst = NameMatchKind.Exact;
        var typos = 0;
        var crossInitial = false;
        var twoName = false;
        var sameName = false;
        var matched = 0;
        // Single letters last: an initial left over is how an unknown extra
        // word shows, not something to give a word away to.
        foreach (var w in typed.OrderBy(w => w.Length == 1))
        {
            NameMatchKind? hit = null;
            var at = -1;
            for (var j = 0; j < real.Length; j++)
            {
                if (used[j]) continue;
                var t = Tier(w, real[j]);
                if (t == null) continue;
                // Strict comparison, so among equally near free words the first one wins.
                if (hit == null || t.Value < hit.Value) { hit = t.Value; at = j; }
            }
            if (hit == null)
            {
                if (w.Length == 1) { crossInitial = true; continue; }  // a middle initial
                return null;
            }
            used[at] = true;
            matched++;
            if (hit.Value > worst) worst = hit.Value;
            // Every word at Typo or looser counts as a slip toward the limit of one.
            if (hit.Value >= NameMatchKind.Typo) typos++;
            // A whole word found only as an initial in the name.
            if (w.Length > 1 && real[at].Length == 1) twoName = true;
            // A whole word found exactly or as a nickname of a whole name word.
            if (w.Length > 1 && real[at].Length > 1 && hit.Value <= NameMatchKind.Nickname)
                sameName = true;
        }
        // More than one slip is too loose, and a word stands for an initial
        // only when another word names the person exactly or by nickname.
        if (typos > 1 || (twoName && !sameName)) return null;
        // A single letter left over is not enough on its own: something real
        // has to name the person besides the letter.
        if (crossInitial && matched < 2) return null;
        var extra = used.Count(u => !u);
        // A whole word read as an initial stays behind every simpler reading.
        if (twoName) return (NameMatchKind.InitialOnly, extra);
        // Every word exact: with name words left over or an initial unmatched
        // it is Parts; the same words in another order, SameWords.
        if (worst == NameMatchKind.Exact)
        {
            if (extra > 0 | crossInitial)
                worst = NameMatchKind.Parts;
            else if (!typed.SequenceEqual(real, StringComparer.Ordinal))
                worst = NameMatchKind.SameWords;
        }
        return (worst, extra);
    }

    // How one typed word relates to one name word, nearest first, or null when
    // it does not relate at all.
    private static NameMatchKind? Tier(string typed, string real)
    {
        if (typed == real) return NameMatchKind.Exact;
        // A single letter stands for a name's initial only: never a different
        // name or a slip of a name, which is what a near-match of it measures.
        if (typed.Length == 1 || real.Length == 1)
            return typed[0] == real[0] ? NameMatchKind.Parts : null;
        if (ShareNickGroup(typed, real)) return NameMatchKind.Nickname;
        // The same name with the end not typed yet.
        if (typed.Length >= 3 && real.StartsWith(typed, StringComparison.Ordinal))
            return NameMatchKind.Prefix;
        // "jon" and "john" are too short for a slip reading; a different first letter never counts
        // as one.
        if (typed[0] == real[0] && typed.Length >= 4 && real.Length >= 4
            && Math.Max(typed.Length, real.Length) >= 5)
        {
            // One slip — but a slip and an entirely different name can be the
            // same number of edits, so two slips only in long words.
            var max = Math.Min(typed.Length, real.Length) >= 8 ? 2 : 1;
            // "cathrine" against "catherine" has shorter length 8, so up to two edits are allowed.
            if (EditDistance(typed, real, max) <= max) return NameMatchKind.Typo;
        }
        // Sounding alike is what is left when neither spelling nor distance
        // gets there: "Bailey" is "Bayley".
        if (typed.Length >= 5 && real.Length >= 5)
        {
            var sound = Soundex(typed);
            // "bailey" and "bayley" both give b400: vowels and 'y' add nothing, 'l' gives 4, and
            // padding fills the rest.
            if (sound != null && sound == Soundex(real)) return NameMatchKind.SoundsAlike;
        }
        return null;
    }

    // ----------------------------------------------------------- similarity

    // True when the two words are in the same nickname group.
    private static bool ShareNickGroup(string a, string b)
        => NickGroups.Value.TryGetValue(a, out var ga) &&
           NickGroups.Value.TryGetValue(b, out var gb) && ga.Intersect(gb).Any();

    // Edit distance between two strings, where swapping two neighbouring
    // letters counts as one slip; stops early once it must be above max.
    private static int EditDistance(string x, string y, int max)
    {
        // The length gap alone already needs more edits than allowed.
        if (Math.Abs(x.Length - y.Length) > max) return max + 1;
        var pp = new int[y.Length + 1];
        var p = new int[y.Length + 1];
        var cur = new int[y.Length + 1];
        for (var j = 0; j <= y.Length; j++) p[j] = j;
        for (var i = 1; i <= x.Length; i++)
        {
            cur[0] = i;
            var rowBest = cur[0];
            for (var j = 1; j <= y.Length; j++)
            {
                var cost = x[i - 1] == y[j - 1] ? 0 : 1;
                cur[j] = Math.Min(Math.Min(p[j] + 1, cur[j - 1] + 1), p[j - 1] + cost);
                // pp is two rows back; this is the swap of two neighbouring letters at cost one.
                if (i > 1 && j > 1 && x[i - 1] == y[j - 2] && x[i - 2] == y[j - 1])
                    cur[j] = Math.Min(cur[j], pp[j - 2] + 1);
                rowBest = Math.Min(rowBest, cur[j]);
            }
            if (rowBest > max) return max + 1;   // can only get worse
            (pp, p, cur) = (p, cur, pp);
        }
        // After the last swap p holds the final row.
        return p[y.Length];
    }

    // The words themselves: accents and apostrophes dropped, lowercased,
    // anything but a letter or digit splitting words, titles and suffixes out.
    internal static string[] CoreWords(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return Array.Empty<string>();
        var sb = new StringBuilder(name.Length);
        // FormD splits an accented letter into base letter and mark, and the next step drops the
        // mark: "José" becomes "jose".
        foreach (var c in name.Normalize(NormalizationForm.FormD))
        {
            var cat = CharUnicodeInfo.GetUnicodeCategory(c);
            // Apostrophes vanish rather than split, so "O'Brien" becomes "obrien".
            if (cat == UnicodeCategory.NonSpacingMark || c is '\'' or '\u2019') continue;

            // Invariant lowering, so the current culture cannot change how a letter lowers.
            sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
        }
        // Titles are removed after lowering and splitting, so "Dr." is caught as "dr".
        return sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => !Noise.Contains(w)).ToArray();
    }

    // The American Soundex code of a word: first letter, then one digit per
    // group of like-sounding consonants, a vowel between them breaking a run,
    // repeats collapsed, 'h' and 'w' passed over without breaking a run,
    // padded or cut to four.
    internal static string Soundex(string word)
    {
        // Null means no sound key; callers skip the sound index then.
        if (word.Length == 0 || word[0] < 'a' || word[0] > 'z') return null;
        var sb = new StringBuilder(4).Append(word[0]);
        // Starting from the first letter's own digit keeps a same-group letter after it from being
        // coded: "pfister" gives p236.
        var last = Digit(word[0]);
        for (var i = 1; i < word.Length && sb.Length < 4; i++)
        {
            if (word[i] < 'a' || word[i] > 'z') continue;
            var d = Digit(word[i]);
            if (d != '0' && d != last) sb.Append(d);
            // 'h' and 'w' keep the run going, so like consonants on either side collapse.
            if (word[i] is not ('h' or 'w')) last = d;
        }
        return sb.ToString().PadRight(4, '0');

        static char Digit(char c) => c switch
        {
            'b' or 'f' or 'p' or 'v' => '1',
            'c' or 'g' or 'j' or 'k' or 'q' or 's' or 'x' or 'z' => '2',
            'd' or 't' => '3',
            'l' => '4',
            'm' or 'n' => '5',
            'r' => '6',
            _ => '0',          // vowels, 'y', 'h', 'w'
        };
    }

    /// <summary>
    /// Applied to names when indexing and to searches alike, so both lose the same words.
    /// </summary>
    private static readonly HashSet<string> Noise = new(StringComparer.Ordinal)
    {
        "mr", "mrs", "ms", "miss", "dr", "rev", "sir", "prof", "capt", "col", "sgt",
        "jr", "sr", "ii", "iii", "iv", "esq",
    };

    // Nickname groups from the embedded list: one line per set of words that
    // people give each other for the same name, each word mapped to the
    // groups it is in.
    private static readonly Lazy<Dictionary<string, int[]>> NickGroups =
        new(LoadNicknames);

    private static Dictionary<string, int[]> LoadNicknames()
    {
        var groupsOfWord = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("QUAROTRO.Core.nicknames.txt");
        // Without the resource the map is empty and nickname readings never occur.
        if (stream == null) return new();
        using var reader = new StreamReader(stream);
        // Only real lines take a group number; blanks and '#' lines do not.
        for (var group = 0; reader.ReadLine() is { } line;)
        {
            if (line.Length == 0 || line[0] == '#') continue;
            // Words are stored as written and compared ordinally with lowered words, so only
            // lowercase entries can ever match.
            foreach (var word in line.Split(',', StringSplitOptions.RemoveEmptyEntries |
                                                 StringSplitOptions.TrimEntries))
            {
                if (!groupsOfWord.TryGetValue(word, out var list)) groupsOfWord[word] = list = new List<int>();
                // A word on several lines belongs to all of those groups.
                list.Add(group);
            }
            group++;
        }
        return groupsOfWord.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray(), StringComparer.Ordinal);
    }
}
