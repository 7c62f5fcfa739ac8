/*
 * Maps a node to a two-letter region code by trying sources in a fixed order: each tag, the
 * supplied region code, a flag at the start of the name, place names in the name, then letter
 * codes in the name. The first source that yields a code wins. Codes from tags, the region code,
 * flags and name letters pass through Normalize, which maps aliases and keeps only known codes.
 * Place-name matches return the code from the Locations table directly. The lookup tables are
 * built once and only read afterwards.
 */
using System.Globalization;

using System.Text;

using System.Text.RegularExpressions;



namespace CalroTor.Core.Connection;



internal static partial class NodeRegion

{

    /// <summary>
    /// Holds the region of every specific culture the runtime knows, plus EU and XK. The length
    /// filter drops any region name that is not two characters long. Comparison is ordinal, so
    /// input must be upper-cased first, as Normalize does.
    /// </summary>
    private static readonly HashSet<string> RegionCodes = new(

        CultureInfo.GetCultures(CultureTypes.SpecificCultures)

            .Where(culture => culture.Name.Length > 0)

            .Select(culture => new RegionInfo(culture.Name).TwoLetterISORegionName)

            .Where(code => code.Length == 2)

            .Concat(["EU", "XK"]),

        StringComparer.Ordinal);



    /// <summary>
    /// Normalize applies this after upper-casing, so "usa" becomes "USA" and then "US".
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.Ordinal)

    {

        ["UK"] = "GB",

        ["GBR"] = "GB",

        ["USA"] = "US",

        ["ARE"] = "AE",

        ["AUS"] = "AU",

        ["CAN"] = "CA",

        ["CHE"] = "CH",

        ["CHN"] = "CN",

        ["DEU"] = "DE",

        ["ESP"] = "ES",

        ["FRA"] = "FR",

        ["HKG"] = "HK",

        ["IDN"] = "ID",

        ["IND"] = "IN",

        ["ITA"] = "IT",

        ["JPN"] = "JP",

        ["KOR"] = "KR",

        ["MAC"] = "MO",

        ["MYS"] = "MY",

        ["NLD"] = "NL",

        ["NZL"] = "NZ",

        ["PHL"] = "PH",

        ["RUS"] = "RU",

        ["SGP"] = "SG",

        ["THA"] = "TH",

        ["TUR"] = "TR",

        ["TWN"] = "TW",

        ["VNM"] = "VN"

    };



    /// <summary>
    /// English names are lower case because CodeInLocation lower-cases its input before searching.
    /// Because the earliest and then longest match wins, array order only decides between names of
    /// equal length at the same position.
    /// </summary>
    private static readonly (string Code, string[] Locations)[] Locations =

    [

        ("HK", ["中国香港", "中國香港", "香港", "hong kong", "hongkong", "china hong kong"]),

        ("MO", ["中国澳门", "中國澳門", "澳门", "澳門", "macao", "macau"]),

        ("TW", ["中国台湾", "中國台灣", "中國臺灣", "台湾", "台灣", "臺灣", "台北", "臺北", "台中", "臺中", "高雄", "taiwan", "taipei", "kaohsiung"]),

        ("JP", ["日本", "东京", "東京", "大阪", "名古屋", "japan", "tokyo", "osaka", "nagoya"]),

        ("SG", ["新加坡", "狮城", "獅城", "singapore"]),

        ("KR", ["韩国", "韓國", "首尔", "首爾", "釜山", "south korea", "korea", "seoul", "busan"]),

        ("US", ["美国", "美國", "洛杉矶", "洛杉磯", "纽约", "紐約", "西雅图", "西雅圖", "芝加哥", "硅谷", "矽谷", "united states", "america", "los angeles", "new york", "seattle", "chicago", "silicon valley", "san jose", "san francisco", "dallas", "ashburn"]),

        ("GB", ["英国", "英國", "伦敦", "倫敦", "united kingdom", "britain", "london", "manchester"]),

        ("DE", ["德国", "德國", "法兰克福", "法蘭克福", "germany", "frankfurt", "berlin"]),

        ("FR", ["法国", "法國", "巴黎", "france", "paris"]),

        ("NL", ["荷兰", "荷蘭", "阿姆斯特丹", "netherlands", "amsterdam"]),

        ("CA", ["加拿大", "多伦多", "多倫多", "温哥华", "溫哥華", "蒙特利尔", "蒙特利爾", "canada", "toronto", "vancouver", "montreal"]),

        ("AU", ["澳大利亚", "澳大利亞", "澳洲", "悉尼", "雪梨", "墨尔本", "墨爾本", "australia", "sydney", "melbourne"]),

        ("NZ", ["新西兰", "新西蘭", "紐西蘭", "奥克兰", "奧克蘭", "new zealand", "auckland"]),

        ("MY", ["马来西亚", "馬來西亞", "吉隆坡", "malaysia", "kuala lumpur"]),

        ("TH", ["泰国", "泰國", "曼谷", "thailand", "bangkok"]),

        ("VN", ["越南", "河内", "河內", "胡志明", "vietnam", "hanoi", "ho chi minh"]),

        ("ID", ["印度尼西亚", "印度尼西亞", "印尼", "雅加达", "雅加達", "indonesia", "jakarta"]),

        ("IN", ["印度", "孟买", "孟買", "新德里", "india", "mumbai", "delhi"]),

        ("PH", ["菲律宾", "菲律賓", "马尼拉", "馬尼拉", "philippines", "manila"]),

        ("RU", ["俄罗斯", "俄羅斯", "莫斯科", "russia", "moscow"]),

        ("TR", ["土耳其", "伊斯坦布尔", "伊斯坦堡", "turkey", "turkiye", "istanbul"]),

        ("AE", ["阿联酋", "阿聯酋", "迪拜", "杜拜", "united arab emirates", "dubai"]),

        ("ES", ["西班牙", "马德里", "馬德里", "spain", "madrid", "barcelona"]),

        ("IT", ["意大利", "義大利", "米兰", "米蘭", "italy", "milan", "rome"]),

        ("CH", ["瑞士", "苏黎世", "蘇黎世", "switzerland", "zurich"]),

        ("SE", ["瑞典", "斯德哥尔摩", "斯德哥爾摩", "sweden", "stockholm"]),

        ("FI", ["芬兰", "芬蘭", "赫尔辛基", "赫爾辛基", "finland", "helsinki"]),

        ("PL", ["波兰", "波蘭", "华沙", "華沙", "poland", "warsaw"]),

        ("BR", ["巴西", "圣保罗", "聖保羅", "brazil", "sao paulo"]),

        ("CN", ["中国大陆", "中國大陸", "中国", "中國", "北京", "上海", "广州", "廣州", "深圳", "mainland china", "china", "beijing", "shanghai", "guangzhou", "shenzhen"])

    ];



    /// <summary>
    /// CodeInName accepts these codes only in a strict leading position.
    /// </summary>
    private static readonly HashSet<string> Ambiguous =

        ["AD", "AI", "AS", "BY", "DO", "IN", "IS", "IT", "ME", "NO", "SS", "TO"];



    /// <summary>
    /// The first tag that gives a code wins, even over regionCode, and a null tag list counts as
    /// empty.
    /// </summary>
    public static string? FindCode(string name, IReadOnlyList<string> tags, string regionCode)

    {

        foreach (var tag in tags ?? [])

            if ((LeadingFlag(tag) ?? CodeInTag(tag)) is { } code)

                return code;



        return Normalize(regionCode) ?? LeadingFlag(name) ?? CodeInLocation(name) ?? CodeInName(name);

    }



    /// <summary>
    /// Trims, upper-cases and maps aliases, then returns the code only if RegionCodes holds it; "
    /// uk " becomes "UK", then "GB".
    /// </summary>
    private static string? Normalize(string raw)

    {

        var code = raw.Trim().ToUpperInvariant();

        code = Aliases.GetValueOrDefault(code, code);

        return RegionCodes.Contains(code) ? code : null;

    }



    private static string? LeadingFlag(string value)

    {

        // Walks text elements rather than chars, so a two-symbol flag arrives as one element. Only
        // the first five elements are examined.
        var elements = StringInfo.GetTextElementEnumerator(value);

        for (var count = 0; count < 5 && elements.MoveNext(); count++)

        {

            var runes = elements.GetTextElement().EnumerateRunes().ToArray();

            // Each regional indicator becomes a letter by its offset from U+1F1E6, so U+1F1EF
            // U+1F1F5 gives "JP".
            if (runes.Length == 2 && runes.All(rune => rune.Value is >= 0x1F1E6 and <= 0x1F1FF))

                return Normalize(string.Concat(runes.Select(rune => (char)('A' + rune.Value - 0x1F1E6))));



            // A flag counts only before the first letter or digit, so leading symbols are skipped
            // but a flag after text is ignored.
            if (runes.Any(Rune.IsLetterOrDigit)) break;

        }

        return null;

    }



    private static string? CodeInTag(string value)

    {

        var raw = value.Trim();

        if (raw.ToUpperInvariant() is "SS" or "IP" or "DNS") return null;

        var separator = raw.IndexOfAny([':', '=']);

        // Strips a known key before the first ':' or '=', so "region=jp" leaves "jp". The key must
        // match exactly, with no space before the separator. With any other key, the whole tag is
        // searched.
        if (separator >= 0 && raw[..separator].ToLowerInvariant() is

            "country" or "region" or "location" or "地区" or "地區")

            raw = raw[(separator + 1)..];

        return Normalize(raw) ?? CodeInLocation(raw);

    }



    private static string? CodeInLocation(string raw)

    {

        // FormKC folds forms such as full-width letters into plain ones so they can match the
        // lower-case table.
        var normalized = raw.Normalize(NormalizationForm.FormKC).ToLowerInvariant();

        var best = int.MaxValue;

        var bestLength = 0;

        string? bestCode = null;



        foreach (var (code, names) in Locations)

        foreach (var location in names)

        {

            var index = normalized.IndexOf(location, StringComparison.Ordinal);

            // Keeps the earliest match, and the longer name at the same position. For "印度尼西亚",
            // "印度" (IN) and "印度尼西亚" (ID) both start at 0, so the result is ID.
            if (index < 0 || index > best || (index == best && location.Length <= bestLength)) continue;

            var end = index + location.Length;

            // An ASCII name needs a non-letter or string edge on both sides, so "rome" in "romeo"
            // is refused but "tokyo" in "tokyo01" is accepted. A refused match leaves best
            // unchanged.
            if (!location.All(char.IsAscii) ||

                (index <= 0 || !char.IsAsciiLetter(normalized[index - 1])) &&

                (end >= normalized.Length || !char.IsAsciiLetter(normalized[end])))

            {

                best = index;

                bestLength = location.Length;

                bestCode = code;

            }

        }

        return bestCode;

    }



    private static string? CodeInName(string raw)

    {

        // Case is kept because the pattern treats upper and lower case differently.
        var normalized = raw.Normalize(NormalizationForm.FormKC);

        foreach (Match match in NameCodePattern().Matches(normalized))

        {

            if (Normalize(match.Value) is not { } code) continue;

            var end = match.Index + match.Length;

            // Checked after alias mapping, so "IND" counts as "IN". An ambiguous code passes only
            // at index 0 when a digit, '-', '_' or '/' follows it: "IN-01" gives IN, but "Plan IT
            // 2" yields nothing.
            if (!Ambiguous.Contains(code) ||

                (match.Index == 0 && end < normalized.Length && (char.IsDigit(normalized[end]) ||

                                                                "-_/".Contains(normalized[end])))) return code;
        }

        return null;

    }



    /// <summary>
    /// Upper-case runs must have no letter after them. Lower-case runs must also be followed by
    /// '-', '_' or a digit, so "JP 01" and "jp-01" match but "the" does not, and mixed case like
    /// "Jp" never matches.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9])(?:[A-Z]{2,3}|[a-z]{2,3}(?=[_-]|[0-9]))(?![A-Za-z])", RegexOptions.CultureInvariant)]

    private static partial Regex NameCodePattern();

}
