using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using PelviTor.Desktop.Pos;

namespace PelviTor.Desktop.Receipt;

/// <summary>
/// Parses the Persian text pulled from a printed receipt into the cart a
/// cashier would otherwise type out: menu items with quantities, the receipt
/// number, the sale time and whether the receipt is a void. Matching runs on
/// a normalised, shape-insensitive form of the text.
/// </summary>
public static class ReceiptParser
{
    // --- vocabulary ---------------------------------------------------------

    /// <summary>Widens each letter of the pattern to the class of letters that
    /// share its base shape and differ only in dots, so a keyword still
    /// matches when its dots are misread.</summary>
    private static string Loose(string pattern)
    {
        // A letter belongs to at most one class. Characters in no class, including regex syntax
        // such as | and \s, are copied unchanged, which is why a whole alternation can be passed
        // in.
        string[] classes =
        {
            "بپتثنی",
            "جچحخ",
            "دذ",
            "رزژ",
            "سش",
            "صض",
            "طظ",
            "عغ",
            "فق",
            "کگ",
        };
        var sb = new StringBuilder();
        foreach (var c in pattern)
        {
            var cls = classes.FirstOrDefault(x => x.Contains(c));
            sb.Append(cls is null ? c.ToString() : "[" + cls + "]");
        }
        return sb.ToString();
    }

    /// <summary>Void and refund markers, in Persian and English.</summary>
    private static readonly Regex CancelWords = new(
        Loose("ابطال|باطل|مرجوع|برگشت") + @"|لغو|کنسل|حذف\s*شد|void|cancel|refund",
        RegexOptions.IgnoreCase);

    /// <summary>A total line: "جمع کل" with its outer letters loosened, the
    /// usual total keywords, or "total".</summary>
    private static readonly string TotalPattern =
        @"[جچحخ]م[جچحخ]\s*کل|" + Loose("جمع|مجموع|قابل\\s*پرداخت|مبلغ\\s*کل") + "|total";
    private static readonly Regex TotalWords = new(
        TotalPattern + "|" + Loose(@"کل\s*فاکتور") + "|sum", RegexOptions.IgnoreCase);
    private static readonly Regex SkipWords = new(
        Loose("جمع|مجموع|قابل\\s*پرداخت|مبلغ|تخفیف|مالیات|ارزش\\s*افزوده|سرویس|پرداخت|نقدی|باقی|تاریخ|ساعت|تلفن|آدرس|نشانی|صندوقدار|فیش|فاکتور|شماره|سفارش|مشتری|ممنون") +
        @"|کارت|کاربر|میز|خوش|اینستاگرام|www|http|total|tax|cash|change",
        RegexOptions.IgnoreCase);

    /// <summary>A number as the till writes it: thousands-grouped with a comma
    /// or the Persian separator, or plain with an optional decimal part.</summary>
    private static readonly Regex NumberRe = new(
        @"(?<![\d.,٫])\d{1,3}(?:[,٬]\d{3})+(?![\d,٬])|\d+(?:[.٫]\d+)?");
    private static readonly Regex ReceiptNo = new(
        @"(?:شماره\s*(?:فیش|فاکتور|سفارش|رسید)?|فیش|فاکتور|سفارش|رسید|No\.?|#)\s*[:：#]?\s*(\d{1,12})",
        RegexOptions.IgnoreCase);
    /// <summary>Solar (13xx, 14xx) or Gregorian (20xx) date, separated by
    /// slashes, hyphens or dots.</summary>
    private static readonly Regex DateRe = new(@"(1[34]\d{2}|20\d{2})[/\-.](\d{1,2})[/\-.](\d{1,2})");
    private static readonly Regex TimeRe = new(@"(\d{1,2}):(\d{2})(?::\d{2})?");

    static ReceiptParser()
    {
        // Code pages 1256, 864 and 720 used by DecodeText come from this provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// The receipt's text lines under whichever candidate encoding reads them
    /// best as Persian: strict UTF-8, Windows-1256, CP864 or CP720 are tried
    /// and the decoding with the most Arabic-block letters wins. Empty when
    /// the receipt carries no text.
    /// </summary>
    public static List<string> DecodeText(PrintedReceipt r)
    {
        if (r.TextLines.Count == 0) return new List<string>();
        // Rejoin with newlines so each printed line stays a line of its own.
        var bytes = r.TextLines.SelectMany(l => l.Append((byte)'\n')).ToArray();
        // Arabic-block letters count double and each replacement character or '?' costs one: 10
        // letters and 3 '?' score 17.
        int Score(string s) =>
            s.Count(c => c is >= (char)0x0600 and <= (char)0x06FF) * 2
            - s.Count(m => m == '\uFFFD' || m == '?');
        var decodings = new List<string>();
        // Strict UTF-8 throws on invalid bytes instead of inserting U+FFFD, so a non-UTF-8 receipt
        // drops out here rather than competing with replacement characters.
        try { decodings.Add(new UTF8Encoding(false, true).GetString(bytes)); }
        catch (DecoderFallbackException) { }
        // Valid UTF-8 holding non-ASCII text is UTF-8: its two-byte letters read as 1256 would outscore it.
        foreach (var cp in decodings.Any(s => s.Any(c => c > 0x7F)) ? Array.Empty<int>() : new[] { 1256, 864, 720 })
        {
            try { decodings.Add(Encoding.GetEncoding(cp).GetString(bytes)); }
            catch (ArgumentException) { }
            catch (NotSupportedException) { }
        }
        // OrderByDescending is stable: on equal scores list order wins, so UTF-8 beats the code
        // pages, then 1256, 864, 720. If nothing decoded, "" splits into one empty line that is
        // filtered out.
        return (decodings.OrderByDescending(Score).FirstOrDefault() ?? "")
            .Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
    }

    // --- normalisation ------------------------------------------------------

    /// <summary>
    /// Folds Arabic letter variants onto their Persian forms and Arabic-Indic
    /// and Persian digits onto ASCII, turns tatweel and direction marks into
    /// spaces, drops diacritics, lowercases and collapses whitespace.
    /// </summary>
    public static string Normalize(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            var c = ch switch
            {
                'ي' or 'ى' => 'ی',         // arabic yeh -> persian yeh
                'ك' => 'ک',                // arabic kaf -> persian kaf
                'ة' => 'ه',
                'أ' or 'إ' => 'ا',          // alef-hamza family -> alef
                'ؤ' => 'و',
                'ٱ' => 'ا',                 // alef wasla
                'ـ' => ' ',                 // tatweel
                >= '٠' and <= '٩' => (char)('0' + (ch - '٠')),   // arabic-indic digits
                >= '۰' and <= '۹' => (char)('0' + (ch - '۰')),   // persian digits
                '\u200c' or '\u200e' or '\u200f' => ' ',
                _ => ch,
            };
            // Runs after mapping; no mapped character falls in these ranges.
            if (c is >= (char)0x064B and <= (char)0x065F || c == (char)0x0670) continue; // harakat and marks, superscript alef
            sb.Append(char.ToLowerInvariant(c));
        }
        // Collapsing after mapping merges the spaces left by tatweel and direction marks.
        return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
    }

    /// <summary>Everything but letters, their marks and spaces is blanked before
    /// a name is matched, so digits and punctuation never take part in it.</summary>
    private static string Letters(string s) => Regex.Replace(s, @"[^\p{L}\p{Mn} ]", " ").Trim();

    /// <summary>Levenshtein edit distance between two strings.</summary>
    private static int Distance(string a, string b)
    {
        // A single row holds the previous row; diag carries the diagonal cell the current row
        // overwrote.
        var row = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) row[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            int diag = row[0];
            row[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int above = row[j];
                row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1),
                    diag + (a[i - 1] == b[j - 1] ? 0 : 1));
                diag = above;
            }
        }
        return row[b.Length];
    }

    // --- vocabulary match ---------------------------------------------------

    /// <summary>The match score offered to the cashier, which decides what
    /// counts as a sure thing.</summary>
    private const double WholeWordScore = 1.0;
    private const double SubstringScore = 0.8;

    /// <summary>
    /// Matches a receipt line against the menu keys, reading the line as
    /// written, with its words reversed and with its letters reversed. A key
    /// found there as whole words scores just above 1, longer keys winning;
    /// otherwise any stretch of the line, up to two letters shorter or longer
    /// than the key, scores 1 minus its relative edit distance to the key,
    /// and counts from 0.8 up. When the winner scored at least 1, a longer
    /// menu name containing it that also matched fuzzily takes its place.
    /// </summary>
    private static (MenuName? Menu, double Score) Match(
        string line, IReadOnlyList<(MenuName Menu, string Key)> menu)
    {
        // Digits and punctuation are blanked before normalising, and a line under two letters
        // matches nothing.
        var l = Normalize(Letters(line));
        if (l.Length < 2) return (null, 0);
        // Lines may come out in reversed word or letter order, so all three
        // readings are tried.
        string[] forms =
        {
            l,
            string.Join(" ", l.Split(' ').Reverse()),
            new string(l.Reverse().ToArray()),
        };
        MenuName? best = null;
        double bestScore = 0;
        var familyBest = new Dictionary<MenuName, double>();
        foreach (var form in forms)
            foreach (var (m, key) in menu)
            {
                if (key.Length == 0) continue;
                if ((" " + form + " ").Contains(" " + key + " "))
                {
                    // exact: a longer name outranks any shorter exact match
                    double exact = WholeWordScore + key.Length / 1000.0;
                    if (exact > bestScore) { best = m; bestScore = exact; }
                    // A key found exactly skips fuzzy scoring for this form, so familyBest only
                    // ever holds fuzzy hits.
                    continue;
                }
                var gk = key.Replace(" ", "");
                // Keys under four letters, spaces removed, can only match exactly.
                if (gk.Length < 4) continue;
                var gl = form.Replace(" ", "");
                // For a 6-letter key the windows run 4 to 8 letters. A 6-letter window with one
                // wrong letter scores 1 - 1/6 ≈ 0.83 and counts; two wrong letters give 0.67 and
                // do not.
                for (int win = Math.Max(3, gk.Length - 2); win <= gk.Length + 2; win++)
                    for (int s = 0; s + win <= gl.Length; s++)
                    {
                        var sub = gl.Substring(s, win);
                        double score = 1 - (double)Distance(sub, gk) / Math.Max(sub.Length, gk.Length);
                        if (score < SubstringScore) continue;
                        familyBest[m] = Math.Max(familyBest.GetValueOrDefault(m), score);
                        if (score > bestScore) { best = m; bestScore = score; }
                    }
            }
        if (best != null && bestScore >= WholeWordScore)
        {
            // A longer menu name that contains the winner and also matched
            // the line is the more complete reading of it.
            var shortName = Normalize(best.Name).Replace(" ", "");
            // The replacement keeps its fuzzy score, below 1, so the caller's skip-word rule
            // treats it as a non-exact match. An absent entry has a null Key.
            var longer = familyBest.Where(f => f.Key != best && Normalize(f.Key.Name)
                .Replace(" ", "").Contains(shortName)).OrderByDescending(f => f.Value).FirstOrDefault();
            if (longer.Key != null) return (longer.Key, longer.Value);
        }
        return (best, bestScore);
    }

    private static decimal? ParseNum(string raw)
    {
        // Group separators go, the Persian decimal mark becomes '.'.
        var cleaned = raw.Replace(",", "").Replace("٬", "").Replace("٫", ".");
        return decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
            ? v : null;
    }

    /// <summary>The quantity in a line: an explicit marker (2x, x3, 3×, 2*);
    /// failing that, one or two digits fused in front of a grouped price; or
    /// else the first small whole number on the line.</summary>
    private static decimal? QuantityIn(string normLine)
    {
        // (?!\d) keeps "x1234" from yielding 123; group 1 holds a count before the marker, group 2
        // one after it.
        var m = Regex.Match(normLine, @"(\d{1,3})\s*[x×*]|[x×*]\s*(\d{1,3})(?!\d)");
        if (m.Success &&
            decimal.TryParse(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, out var v) &&
            v is > 0 and < 1000)
            return v;
        // No marker, but the quantity may be printed straight in front of a
        // grouped price ("2147,300").
        var g = Regex.Match(normLine, @"(?<![\d,])(\d{1,2})(\d{3}(?:[,٬]\d{3})+)(?![\d,٬])");
        if (g.Success && decimal.TryParse(g.Groups[1].Value, out var gv) && gv is > 0 and < 100)
            return gv;
        // A quantity as its own token — a comma-grouped number is a price,
        // and a fraction is not a count.
        return NumberRe.Matches(normLine).Cast<Match>()
            .Where(n => !n.Value.Contains(',') && !n.Value.Contains('٬'))
            .Select(n => ParseNum(n.Value))
            .FirstOrDefault(v => v is > 0 and < 100 && v == Math.Floor(v.Value));
    }

    /// <summary>
    /// Every quantity a line supports: its explicit marker, plus each digit
    /// 1–9 found in its numbers below 1000. Only whole values from 1 to 50
    /// are kept.
    /// </summary>
    private static List<decimal> QuantityCandidates(string normLine)
    {
        var result = new List<decimal>();
        void Add(decimal v)
        {
            // Insertion order is kept, so a marker quantity, added first, leads the list.
            if (v is >= 1 and <= 50 && v == Math.Floor(v) && !result.Contains(v)) result.Add(v);
        }
        if (QuantityIn(normLine) is { } q) Add(q);
        foreach (Match n in NumberRe.Matches(normLine))
        {
            // Figures of 1000 or more are skipped. From smaller ones each nonzero digit counts, so
            // "12" offers 1 and 2. A number that fails to parse is not skipped.
            if (ParseNum(n.Value) is >= PriceFloor) continue;   // a price is never a quantity
            foreach (var ch in n.Value) if (ch is >= '1' and <= '9') Add(ch - '0');
        }
        return result;
    }

    private const int PriceFloor = 1000;

    /// <summary>
    /// The line's price: its largest number of at least 1000. When one or two
    /// digits are fused in front of a grouped number, the grouped part alone
    /// is the price and the leading digits are the quantity.
    /// </summary>
    private static decimal? LinePrice(string normLine)
    {
        decimal? best = null;
        foreach (Match n in NumberRe.Matches(normLine))
        {
            var v = ParseNum(n.Value);
            if (v >= PriceFloor && (best == null || v > best)) best = v;
        }
        Match pre = Regex.Match(normLine, @"(?<![\d,])(\d{1,2})(\d{3}(?:[,٬]\d{3})+)(?![\d,٬])");
        // Without this override "2147,300" would price at 2147, the largest plain number NumberRe
        // reads there; the fused match prices it at 147,300 even though that is smaller.
        if (pre.Success && ParseNum(pre.Groups[2].Value) is { } p) best = p;
        return best;
    }

    // --- totals -------------------------------------------------------------

    /// <summary>The largest figure of at least 1000 on any line that matches
    /// the total pattern.</summary>
    private static decimal? TotalOf(IReadOnlyList<string> norm)
    {
        decimal? best = null;
        foreach (var l in norm)
        {
            // Only TotalPattern counts here, narrower than TotalWords; the largest figure across
            // all matching lines is taken.
            if (!Regex.IsMatch(l, TotalPattern, RegexOptions.IgnoreCase)) continue;
            foreach (Match n in NumberRe.Matches(l))
            {
                var v = ParseNum(n.Value);
                if (v is >= PriceFloor && (best == null || v > best)) best = v;
            }
        }
        return best;
    }

    /// <summary>
    /// With no printed total, the parse is checked against itself: the sum of
    /// the items' own line prices counts as the total when every item has a
    /// price and some other line of the receipt prints exactly that sum.
    /// </summary>
    private static decimal? ArithmeticTotal(List<string> lines, List<string> norm, List<ReceiptItem> items)
    {
        var claimed = items.Select(it => it.Line).ToHashSet();
        decimal t = 0; int priced = 0;
        foreach (var it in items)
        {
            if (LinePrice(Normalize(it.Line)) is { } p) { t += p; priced++; }
        }
        // Every item must be priced; an empty item list also gives null here.
        if (priced == 0 || priced < items.Count) return null;
        for (int i = 0; i < lines.Count; i++)
        {
            // Items are claimed by text, so every line identical to an item line is excluded as
            // well.
            if (claimed.Contains(lines[i])) continue;         // never an item line itself
            foreach (Match n in NumberRe.Matches(norm[i]))
                if (ParseNum(n.Value) == t) return t;
        }
        return null;
    }

    // --- lines --------------------------------------------------------------

    /// <summary>Matches a line by its price rather than its name: a menu item
    /// qualifies when its price divides the line's price into a whole
    /// quantity from 1 to 50 (one the line itself supports, if it shows any),
    /// and among those the name closest to the line's letters wins, provided
    /// at least half of it agrees.</summary>
    private static (MenuName Menu, decimal Qty)? ByPrice(
        string name, string normLine, IReadOnlyList<(MenuName Menu, string Key)> menu)
    {
        if (LinePrice(normLine) is not { } price) return null;
        var key = Normalize(name).Replace(" ", "");
        if (key.Length < 3) return null;
        var candidates = QuantityCandidates(normLine);
        ((MenuName Menu, decimal Qty)? hit, double score) best = (null, 0.5);
        foreach (var (menuEntry, k) in menu)
        {
            if (menuEntry.Price <= 0 || WholeQuantity(price, menuEntry.Price, candidates) is not { } q) continue;
            var k2 = k.Replace(" ", "");
            double s = 1 - (double)Distance(key, k2) / Math.Max(key.Length, k2.Length);
            if (s >= best.score) best = ((menuEntry, q), s);
        }
        return best.hit;
    }

    /// <summary>The whole quantity from 1 to 50 at which <paramref name="unit"/>
    /// makes up <paramref name="price"/>, provided the line supports it (any,
    /// when the line shows no quantity).</summary>
    private static decimal? WholeQuantity(decimal price, decimal unit, List<decimal> candidates) =>
        price % unit == 0 && price / unit is >= 1 and <= 50 and var q
            && (candidates.Count == 0 || candidates.Contains(q)) ? q : null;

    /// <summary>An item line has no non-item keyword, at least three letters
    /// and a figure of at least 1000.</summary>
    private static bool LooksLikeItem(string normLine) =>
        !SkipWords.IsMatch(normLine)
        && Regex.Matches(normLine, @"\p{L}").Count >= 3
        && NumberRe.Matches(normLine).Cast<Match>().Any(n => ParseNum(n.Value) >= PriceFloor);

    /// <summary>
    /// Detects a menu priced in toman on a receipt printed in rial: counts the
    /// lines whose price is a whole multiple (1 to 50, one the line itself
    /// supports if it shows any) of their menu price at face value and at ten
    /// times it, and returns 10 when the tenfold reading fits more lines, or
    /// as many while the receipt mentions rial.
    /// </summary>
    private static decimal PriceFactor(List<string> lines, List<string> norm, List<(MenuName Menu, string Key)> menu)
    {
        int Fits(decimal factor)
        {
            int fits = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                var m = Match(lines[i], menu).Menu;
                if (m is null || m.Price <= 0) continue;
                // Example: a 15,000 menu item on a line priced 450,000 fits at face value as 30
                // and tenfold as 3, so with no quantity on the line both readings count it.
                var rest = norm[i].Replace(Normalize(m.Name), " ");
                if (LinePrice(rest) is { } price && WholeQuantity(price, m.Price * factor, QuantityCandidates(rest)) is not null) fits++;
            }
            return fits;
        }
        bool saysRial = Regex.IsMatch(string.Join(" ", norm), "ریال|rial", RegexOptions.IgnoreCase);
        int asIs = Fits(1);
        int tenfold = Fits(10);
        // && binds before ||, so this reads (tenfold > asIs) || (tenfold == asIs && saysRial).
        // With no fitting line at all, 0 == 0 and any mention of rial gives 10.
        return tenfold > asIs || tenfold == asIs && saysRial ? 10 : 1;
    }

    /// <summary>
    /// Turns the receipt's text lines into items with quantities, checks them
    /// against the total, and reads the receipt number, sale time and void
    /// status. The key identifies the receipt across re-reads.
    /// </summary>
    public static ParsedReceipt Parse(IReadOnlyList<string> rawLines, IReadOnlyList<MenuName> menuNames, string source)
    {
        // norm, and later the lookups by i, rely on lines and norm sharing indices.
        var lines = rawLines.Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var norm = lines.Select(Normalize).ToList();
        var menu = menuNames.Select(m => (Menu: m, Key: Normalize(m.Name))).Where(x => x.Key.Length > 0).ToList();
        var factor = PriceFactor(lines, norm, menu);
        if (factor != 1)
        {
            // The menu list itself is replaced by scaled copies, so Reconcile further down sees
            // the tenfold prices too, not only the matcher.
            menuNames = menuNames.Select(m => m with { Price = m.Price * factor }).ToList();
            menu = menuNames.Select(m => (Menu: m, Key: Normalize(m.Name))).Where(x => x.Key.Length > 0).ToList();
        }
        var text = string.Join("\n", norm);
        var items = new List<ReceiptItem>();
        var cands = new List<List<decimal>>();
        for (int i = 0; i < lines.Count; i++)
        {
            // A total line is only read as an item when a word is followed by a figure.
            if (TotalWords.IsMatch(norm[i]) && !Regex.IsMatch(norm[i], @"\p{L}{2,}.*\d")) continue;
            var (found, score) = Match(lines[i], menu);
            // A name whose price doesn't divide the line's price gives way to
            // the item the price points at.
            if (found is not null && found.Price > 0
                && LinePrice(norm[i].Replace(Normalize(found.Name), " ")) is { } namedPrice
                && namedPrice % found.Price != 0
                && ByPrice(Regex.Replace(Letters(lines[i]), @"\s+", " "), norm[i], menu) is { } byPrice)
            {
                found = byPrice.Menu;
                score = SubstringScore;
            }
            if (found is not null && (!SkipWords.IsMatch(norm[i]) || score >= WholeWordScore))
            {
                var rest = norm[i].Replace(Normalize(found.Name), " ");
                var qty = QuantityIn(rest);
                // A quantity marker may stand on the next line by itself.
                if (qty is null && i + 1 < lines.Count && Match(lines[i + 1], menu).Menu is null)
                {
                    var next = Regex.Match(norm[i + 1], @"^\s*(\d{1,3})\s*[x×*]");
                    if (next.Success) qty = decimal.Parse(next.Groups[1].Value, CultureInfo.InvariantCulture);
                }
                // A line price that divides evenly by the unit price overrides any marker: unit
                // 15,000 and price 45,000 give 3 even if the line says 2x.
                if (found.Price > 0 && LinePrice(rest) is { } price && price % found.Price == 0
                    && price / found.Price is >= 1 and <= 50)
                    qty = price / found.Price;
                items.Add(new ReceiptItem(found.Name, qty ?? 1, true, lines[i]));
                // cands stays index-aligned with items; Reconcile pairs them by position, and the
                // removal below drops from both.
                cands.Add(QuantityCandidates(rest));
                continue;
            }
            if (!LooksLikeItem(norm[i])) continue;
            var name = Regex.Replace(Letters(lines[i]), @"\s+", " ").Trim();
            if (ByPrice(name, norm[i], menu) is { } hit)
            {
                items.Add(new ReceiptItem(hit.Menu.Name, hit.Qty, true, lines[i]));
                cands.Add(QuantityCandidates(norm[i]));
            }
            else if (name.Length >= 2)
            {
                // An off-menu item makes Reconcile return false for the whole receipt.
                items.Add(new ReceiptItem(name, QuantityIn(norm[i]) ?? 1, false, lines[i]));
                cands.Add(new List<decimal>());
            }
        }

        var total = TotalOf(norm);
        decimal? arithmetic = null;
        // An off-menu line whose price equals the sum of all items before it
        // is the receipt's total, not an item.
        for (int i = items.Count - 1; i >= 1; i--)
        {
            if (items[i].OnMenu || LinePrice(Normalize(items[i].Line)) is not { } lineTotal) continue;
            var before = items.Take(i).Select(it => LinePrice(Normalize(it.Line))).ToList();
            if (before.Any(p => p is null) || before.Sum() != lineTotal) continue;
            items.RemoveAt(i);
            cands.RemoveAt(i);
            arithmetic = lineTotal;
            break;
        }
        arithmetic ??= ArithmeticTotal(lines, norm, items);
        // A printed total always wins; the arithmetic one only fills a gap, though it still counts
        // toward HasTotal.
        total ??= arithmetic;
        var verified = Reconcile(items, cands, menuNames, total);

        var number = ReceiptNo.Match(text) is { Success: true } rn ? rn.Groups[1].Value : null;
        string? soldAt = null;
        var dm = DateRe.Match(text);
        if (dm.Success)
        {
            var tm = TimeRe.Match(text);
            soldAt = SaleLine.ParseSoldAt(
                $"{dm.Groups[1].Value}/{dm.Groups[2].Value}/{dm.Groups[3].Value} " +
                $"{(tm.Success ? tm.Groups[1].Value + ":" + tm.Groups[2].Value : "12:00")}");
            // a date more than two days from now is taken as a misread
            if (DateTime.TryParse(soldAt, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var when) &&
                Math.Abs((when.ToUniversalTime() - DateTime.UtcNow).TotalDays) > 2) soldAt = null;
        }
        bool cancel = CancelWords.IsMatch(text);
        // Without a printed date, today's local date enters the key, so the same unnumbered
        // receipt read on another day gets another key.
        var datePart = dm.Success ? dm.Value : DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // A numbered receipt is keyed by its number, not its contents, so a
        // re-read keeps the same key.
        var basis = number is null
            ? $"h:{string.Join("|", items.Select(x => $"{x.Name}x{x.Qty}"))}|{datePart}|{TimeRe.Match(text).Value}|{(cancel ? "c" : "s")}"
            : $"n:{number}|{datePart}|{(cancel ? "c" : "s")}";
        // The key is the first 16 hex digits, i.e. 64 bits, of the SHA-256, lowercased.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basis)))[..16].ToLowerInvariant();
        // The last clause holds when at least half the items show a price beside their name: 2 of
        // 3 priced gives 4 < 3, false, so HasTotal is true; 1 of 3 gives 2 < 3, so it is not.
        return new ParsedReceipt { Lines = lines, Items = items, Key = key, Number = number,
            SoldAt = soldAt, IsCancel = cancel,
            HasTotal = TotalWords.IsMatch(text)
                || arithmetic is not null || (items.Count > 0 && !(items.Count(it =>
                    LinePrice(Normalize(it.Line).Replace(Normalize(it.Name), " ")) is not null)
                        * 2 < items.Count)),
            Verified = verified,
            Source = source };
    }

    /// <summary>
    /// Assigns each item a quantity so the whole receipt is internally
    /// consistent: the items' unit prices times their quantities must add up
    /// to exactly the total, and no other assignment with as few changes may
    /// reach it. Options per item are its current quantity, its candidates
    /// and the small integers 1 to 6; at most two items are changed. Returns
    /// false when no assignment closes the sum or more than one does.
    /// </summary>
    private static bool Reconcile(List<ReceiptItem> items, List<List<decimal>> cands,
        IReadOnlyList<MenuName> menu, decimal? total)
    {
        if (total is not { } t || items.Count == 0 || items.Count > 8) return false;
        // Prices come from the first menu entry with exactly this name, after any tenfold scaling.
        var prices = items.Select(it => menu.FirstOrDefault(m => m.Name == it.Name)?.Price ?? 0).ToArray();
        if (!items.All(i => i.OnMenu) || prices.Any(p => p <= 0)) return false;
        // Already consistent: don't second-guess the markers.
        var marked = items.Select(i => i.Qty).ToArray();
        // Sum is a local function declared below; local functions can be called before their
        // declaration.
        if (Sum(marked) == t) return true;
        // Distinct keeps first occurrences, so the current quantity stays at index 0 and any other
        // index counts as one change.
        var options = items.Select((it, i) => new List<decimal> { it.Qty }
            .Concat(cands[i]).Concat(new decimal[] { 1, 2, 3, 4, 5, 6 }).Distinct().ToList()).ToList();
        decimal[]? best = null;
        // Starts at two and tightens when a solution with fewer changes turns up; ties count only
        // solutions at the current best change count.
        int bestChanges = 2;                 // never change more than two items
        int ties = 0;
        var pick = new decimal[items.Count];
        // Caps the search on receipts where nothing fits.
        int tried = 0;
        decimal Sum(decimal[] q) => q.Select((x, i) => x * prices[i]).Sum();
        void Walk(int i, int changes)
        {
            // Past 200,000 calls the remaining branches are abandoned, and the result rests on the
            // solutions found so far.
            if (changes > bestChanges || ++tried > 200_000) return;
            if (i == items.Count)
            {
                if (Sum(pick) != t) return;
                // A solution with fewer changes resets the tie count to one.
                if (best is null || changes < bestChanges) { best = (decimal[])pick.Clone(); bestChanges = changes; ties = 1; }
                else ties++;
                return;
            }
            for (int o = 0; o < options[i].Count; o++)
            {
                pick[i] = options[i][o];
                Walk(i + 1, changes + (o > 0 ? 1 : 0));
            }
        }
        Walk(0, 0);
        if (best is null || ties > 1) return false;   // none, or ambiguous
        // Records are replaced in the caller's list, so the caller sees the new quantities.
        for (int i = 0; i < items.Count; i++) items[i] = items[i] with { Qty = best[i] };
        return true;
    }
}
