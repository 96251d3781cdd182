using System.Text.RegularExpressions;

namespace Renrelia.Hostpanel.Plugins.Xero.Settings;

/// <summary>The accounts to post to, for each currency the panel issues in.</summary>
public sealed class AccountMap
{
    private readonly IReadOnlyDictionary<string, CurrencyAccounts> _byCurrency;

    /// <summary>Initializes a new instance of the <see cref="AccountMap"/> class.</summary>
    /// <param name="entries">The entries, one per currency.</param>
    public AccountMap(IEnumerable<CurrencyAccounts> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        Dictionary<string, CurrencyAccounts> byCurrency = new(StringComparer.Ordinal);
        foreach (CurrencyAccounts entry in entries)
        {
            // Keys are ordinal, so "EUR" and "eur" would be separate entries. Entries must already
            // be uppercase, as the parser ensures.
            if (!byCurrency.TryAdd(entry.Currency, entry))
            {
                throw new ArgumentException($"The currency {entry.Currency} is mapped twice.", nameof(entries));
            }
        }

        _byCurrency = byCurrency;
    }

    /// <summary>Gets the number of currencies mapped.</summary>
    public int Count => _byCurrency.Count;

    /// <summary>Finds the accounts for a currency.</summary>
    /// <param name="currency">The ISO code.</param>
    /// <returns>The accounts, or null when the currency is not mapped.</returns>
    public CurrencyAccounts? Find(string currency)
    {
        ArgumentNullException.ThrowIfNull(currency);
        // Only the argument is uppercased, so "eur" finds the "EUR" entry.
        return _byCurrency.TryGetValue(currency.ToUpperInvariant(), out CurrencyAccounts? accounts)
            ? accounts
            : null;
    }
}

/// <summary>Turns the account map setting into entries.</summary>
public static partial class AccountMapParser
{
    /// <summary>The most currencies one map may hold.</summary>
    public const int MaxEntries = 50;

    private const string SalesPart = "sales";
    private const string BankPart = "bank";
    private static readonly char[] WordSeparators = [' ', '\t'];

    /// <summary>Parses the setting.</summary>
    /// <param name="text">The setting, possibly empty.</param>
    /// <returns>The map.</returns>
    /// <exception cref="FormatException">
    /// A line is not <c>CUR sales=CODE bank=CODE</c>, a part repeats or is unknown, a word is
    /// unsafe, or there are more than <see cref="MaxEntries"/> currencies.
    /// </exception>
    public static AccountMap Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        List<CurrencyAccounts> entries = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        // Trimming each line also strips the '\r' of CRLF text. Numbering counts blank and comment
        // lines, so messages point at the line as typed.
        string[] lines = text.Split('\n');
        for (int index = 0; index < lines.Length; index++)
        {
            string line = lines[index].Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            CurrencyAccounts entry = ParseLine(line, index + 1);
            // Checked here as well as in AccountMap so the error names the line. The constructor's
            // ArgumentException would escape SettingsReader, which only catches FormatException.
            if (!seen.Add(entry.Currency))
            {
                throw new FormatException($"Line {index + 1} of the account map repeats a currency.");
            }

            entries.Add(entry);
            // Checked after adding, so exactly 50 currencies pass and the 51st throws.
            if (entries.Count > MaxEntries)
            {
                throw new FormatException($"The account map holds more than {MaxEntries} currencies.");
            }
        }

        return new AccountMap(entries);
    }

    private static CurrencyAccounts ParseLine(string line, int number)
    {
        // Words may be separated by spaces or tabs, and the two parts may come in either order,
        // e.g. "EUR bank=090 sales=200".
        string[] words = line.Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length is not 3 || !CurrencyPattern().IsMatch(words[0]))
        {
            throw new FormatException($"Line {number} of the account map must read 'CUR sales=CODE bank=CODE'.");
        }

        Dictionary<string, string> parts = new(StringComparer.Ordinal);
        foreach (string word in words.Skip(1))
        {
            int equals = word.IndexOf('=', StringComparison.Ordinal);
            // Zero rejects a word that starts with '=', which would give an empty part name.
            if (equals <= 0)
            {
                throw new FormatException($"Line {number} of the account map has a part without '='.");
            }

            string part = word[..equals];
            string code = word[(equals + 1)..];
            if (part is not (SalesPart or BankPart) || !AccountCodePattern().IsMatch(code) || !parts.TryAdd(part, code))
            {
                throw new FormatException($"Line {number} of the account map has an unknown, repeated or invalid part.");
            }
        }

        if (!parts.TryGetValue(SalesPart, out string? sales) || !parts.TryGetValue(BankPart, out string? bank))
        {
            throw new FormatException($"Line {number} of the account map must name sales and bank.");
        }

        return new CurrencyAccounts(words[0], sales, bank);
    }

    [GeneratedRegex(@"^[A-Z]{3}$", RegexOptions.CultureInvariant, 100)]
    private static partial Regex CurrencyPattern();

    [GeneratedRegex(@"^[A-Za-z0-9]{1,10}$", RegexOptions.CultureInvariant, 100)]
    private static partial Regex AccountCodePattern();
}

/// <summary>The accounts for one currency.</summary>
/// <param name="Currency">The ISO code, uppercase.</param>
/// <param name="SalesAccountCode">The account income and tax are posted to.</param>
/// <param name="BankAccountCode">The account eligible payments are posted to.</param>
public sealed record CurrencyAccounts(string Currency, string SalesAccountCode, string BankAccountCode);
