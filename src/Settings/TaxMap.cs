using System.Globalization;
using System.Text.RegularExpressions;

namespace Renrelia.Hostpanel.Plugins.Xero.Settings;

/// <summary>A Xero tax type, keyed by the taxes a document applies.</summary>
public sealed class TaxMap
{
    /// <summary>The type that means no tax, for documents with no taxes at all.</summary>
    public const string UntaxedType = "NONE";

    private readonly IReadOnlyDictionary<string, string> _byKey;

    /// <summary>Initializes a new instance of the <see cref="TaxMap"/> class.</summary>
    /// <param name="entries">The entries, one per tax set.</param>
    public TaxMap(IEnumerable<KeyValuePair<IReadOnlyList<TaxRule>, string>> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        Dictionary<string, string> byKey = new(StringComparer.Ordinal);
        foreach ((IReadOnlyList<TaxRule> rules, string taxType) in entries)
        {
            // Keys do not depend on order, so the same taxes listed in another order count as a
            // duplicate.
            if (!byKey.TryAdd(KeyOf(rules), taxType))
            {
                throw new ArgumentException("A tax set is mapped twice.", nameof(entries));
            }
        }

        _byKey = byKey;
    }

    /// <summary>Gets the number of tax sets mapped.</summary>
    public int Count => _byKey.Count;

    /// <summary>Finds the Xero type for a tax set.</summary>
    /// <param name="rules">The taxes in any order, possibly empty.</param>
    /// <returns>The type, or null when this set is not mapped.</returns>
    public string? Find(IReadOnlyList<TaxRule> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // An empty set never consults the map and always yields NONE, whatever the setting holds.
        // Null means a non-empty set is unmapped.
        return rules.Count is 0 ? UntaxedType : _byKey.GetValueOrDefault(KeyOf(rules));
    }

    /// <summary>
    /// Sorted ordinal join of the rule keys, so rules keyed A and B give "A+B" in either order.
    /// </summary>
    internal static string KeyOf(IEnumerable<TaxRule> rules)
        => string.Join("+", rules.Select(static rule => rule.Key).Order(StringComparer.Ordinal));
}

/// <summary>Turns the tax map setting into entries.</summary>
public static partial class TaxMapParser
{
    /// <summary>The most entries one map may hold.</summary>
    public const int MaxEntries = 200;

    /// <summary>The most taxes one set may hold.</summary>
    public const int MaxTaxesPerEntry = 4;

    private const decimal MaxRate = 100m;
    private const int MaxNameLength = 100;

    /// <summary>Parses the setting.</summary>
    /// <param name="text">The setting, possibly empty.</param>
    /// <returns>The map.</returns>
    /// <exception cref="FormatException">
    /// A line is not <c>TAXTYPE = name|rate|jurisdiction+…</c>, a tax set repeats, a rate is outside
    /// 0–100, a jurisdiction is not a two-letter code, or there are more than
    /// <see cref="MaxEntries"/> entries or <see cref="MaxTaxesPerEntry"/> taxes in one.
    /// </exception>
    public static TaxMap Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        List<KeyValuePair<IReadOnlyList<TaxRule>, string>> entries = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        string[] lines = text.Split('\n');
        for (int index = 0; index < lines.Length; index++)
        {
            string line = lines[index].Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            KeyValuePair<IReadOnlyList<TaxRule>, string> entry = ParseLine(line, index + 1);
            // Checked here so the error names the line. TaxMap's own ArgumentException would not
            // be caught by SettingsReader.
            if (!seen.Add(TaxMap.KeyOf(entry.Key)))
            {
                throw new FormatException($"Line {index + 1} of the tax map repeats a tax set.");
            }

            entries.Add(entry);
            if (entries.Count > MaxEntries)
            {
                throw new FormatException($"The tax map holds more than {MaxEntries} entries.");
            }
        }

        return new TaxMap(entries);
    }

    private static KeyValuePair<IReadOnlyList<TaxRule>, string> ParseLine(string line, int number)
    {
        // Splits on every '=', so a second '=' anywhere fails the line. Tax names likewise cannot
        // contain '+' or '|', which separate taxes and fields.
        string[] sides = line.Split('=');
        if (sides.Length != 2 || !TaxTypePattern().IsMatch(sides[0].Trim()))
        {
            throw new FormatException($"Line {number} of the tax map must read 'TAXTYPE = name|rate|jurisdiction'.");
        }

        // A line always holds at least one tax, because an empty right side gives one empty part,
        // which fails ParseRule.
        List<TaxRule> rules = sides[1].Split('+').Select(part => ParseRule(part, number)).ToList();
        if (rules.Count > MaxTaxesPerEntry || rules.Select(static rule => rule.Key).Distinct(StringComparer.Ordinal).Count() != rules.Count)
        {
            throw new FormatException($"Line {number} of the tax map lists too many or repeated taxes.");
        }

        return new KeyValuePair<IReadOnlyList<TaxRule>, string>(rules, sides[0].Trim());
    }

    private static TaxRule ParseRule(string text, int number)
    {
        // AllowDecimalPoint alone refuses signs, exponents and group separators, so "-5" and
        // "1,000" do not parse. Rates run from 0 to 100 inclusive.
        string[] parts = text.Split('|');
        string name = parts.Length is 3 ? parts[0].Trim() : string.Empty;
        // The jurisdiction field must be present but may be empty: "name|20|" has none and stores
        // null.
        string jurisdiction = parts.Length is 3 ? parts[2].Trim() : string.Empty;

        // Control characters are refused, because a tax name reaches Xero verbatim.
        if (parts.Length is not 3
            || name.Length is 0 || name.Length > MaxNameLength || name.Any(char.IsControl)
            || !decimal.TryParse(parts[1].Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal rate)
            || rate is < 0 or > MaxRate
            || (jurisdiction.Length > 0 && !JurisdictionPattern().IsMatch(jurisdiction)))
        {
            throw new FormatException($"Line {number} of the tax map has an invalid tax; use name|rate|jurisdiction.");
        }

        return new TaxRule(name, rate, jurisdiction.Length is 0 ? null : jurisdiction);
    }

    [GeneratedRegex(@"^[A-Z0-9]{1,30}$", RegexOptions.CultureInvariant, 100)]
    private static partial Regex TaxTypePattern();

    /// <summary>
    /// Two uppercase letters, optionally followed by a dash and up to three letters or digits, e.g.
    /// "US-CA".
    /// </summary>
    [GeneratedRegex(@"^[A-Z]{2}(-[A-Z0-9]{1,3})?$", RegexOptions.CultureInvariant, 100)]
    private static partial Regex JurisdictionPattern();
}
