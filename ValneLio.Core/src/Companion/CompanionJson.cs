/*
 * Encodes a CompanionJsonValue tree as UTF-8 JSON bytes in a fixed form and parses JSON back into
 * that tree. Object keys are written sorted by their UTF-8 bytes. Numbers are written as plain
 * integers or in a shortest round-trip form, and dates as UTC text with milliseconds, so the
 * output does not depend on insertion order. Parsing goes through System.Text.Json and rejects
 * numbers that do not fit a finite double. CompanionJsonObjectBuilder collects members for
 * encoding, and CompanionJsonObjectReader reads typed fields, treating JSON null like an absent
 * key. Failures surface as CompanionJsonException.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValneLio.Core.Companion;

public static class CompanionJson
{
    public static byte[] Encode(ICompanionJsonEncodable payload) => Encode(payload.ToJsonValue());

    public static byte[] Encode(CompanionJsonValue value)
    {
        var builder = new StringBuilder();
        Write(builder, value);
        return new UTF8Encoding(false).GetBytes(builder.ToString());
    }

    public static string EncodeToString(CompanionJsonValue value) => Encoding.UTF8.GetString(Encode(value));

    /// <summary>
    /// Recurses through the tree. Any kind not matched by an earlier case is written through
    /// AsObject, which throws CompanionJsonException unless the value really is an object.
    /// </summary>
    static void Write(StringBuilder b, CompanionJsonValue value)
    {
        switch (value.Kind)
        {
            case CompanionJsonKind.Null: b.Append("null"); break;
            case CompanionJsonKind.Bool: b.Append(value.AsBool ? "true" : "false"); break;
            // FormatNumber throws for NaN and infinity, so encoding such a value fails instead of
            // producing text that is not JSON.
            case CompanionJsonKind.Number: b.Append(FormatNumber(value.AsNumber)); break;
            case CompanionJsonKind.String: WriteString(b, value.AsString); break;
            case CompanionJsonKind.Array:
            {
                b.Append('[');
                var first = true;
                foreach (var item in value.AsArray)
                {
                    if (!first) b.Append(',');
                    first = false;
                    Write(b, item);
                }
                b.Append(']');
                break;
            }
            default:
            {
                b.Append('{');
                var keys = value.AsObject.Keys.ToList();
                // Sorting replaces dictionary order so that equal objects encode to equal bytes.
                // For example, keys "b", "a" and "A" come out as "A", "a", "b", because 0x41 <
                // 0x61 < 0x62.
                keys.Sort(CompareKeys);
                for (var k = 0; k < keys.Count; k++)
                {
                    if (k > 0) b.Append(',');
                    WriteString(b, keys[k]);
                    b.Append(':');
                    Write(b, value.AsObject[keys[k]]);
                }
                b.Append('}');
                break;
            }
        }
    }

    /// <summary>
    /// Compares unsigned UTF-8 byte sequences, where a shorter prefix sorts first. This differs
    /// from UTF-16 ordinal order for characters outside the BMP: U+FF5E (EF BD 9E) sorts before
    /// U+1F600 (F0 9F …), although its UTF-16 unit 0xFF5E is above the surrogate 0xD83D.
    /// </summary>
    internal static int CompareKeys(string a, string b)
    {
        if (string.Equals(a, b, StringComparison.Ordinal)) return 0;
        return Encoding.UTF8.GetBytes(a).AsSpan().SequenceCompareTo(Encoding.UTF8.GetBytes(b));
    }

    /// <summary>
    /// Escapes only the quote, the backslash and characters below U+0020. Non-ASCII text and '/'
    /// are copied unchanged.
    /// </summary>
    static void WriteString(StringBuilder b, string s)
    {
        b.Append('"');
        foreach (var ch in s)
        {
            switch (ch)
            {
                case '"': b.Append("\\\""); break;
                case '\\': b.Append("\\\\"); break;
                case '\b': b.Append("\\b"); break;
                case '\t': b.Append("\\t"); break;
                case '\n': b.Append("\\n"); break;
                case '\f': b.Append("\\f"); break;
                case '\r': b.Append("\\r"); break;
                default:
                    if (ch < 0x20) b.Append($"\\u00{(int)ch:x2}");
                    else b.Append(ch);
                    break;
            }
        }
        b.Append('"');
    }

    const double TwoPow53 = 9_007_199_254_740_992.0; // 2^53 exactly

    // Whole numbers below 2^53 are written as integers; everything else in Swift's
    // shortest round-trip `description` form. Non-finite values are rejected.
    public static string FormatNumber(double value)
    {
        if (!double.IsFinite(value)) throw new CompanionJsonException("A JSON number must be finite.");
        // Integral values below 2^53 print through long, for example 42.0 as "42" and -0.0 as "0".
        // Fractions, and 2^53 or more, go to SwiftDescription.
        if (Math.Round(value) == value && Math.Abs(value) < TwoPow53)
            return ((long)value).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return SwiftDescription(value);
    }

    /// <summary>
    /// Reduces the "R" text to a digit string with no leading or trailing zeros plus
    /// decimalExponent, where the value equals 0.digits × 10^decimalExponent. It then chooses a
    /// layout: exponent form when decimalExponent &lt; −3 or the magnitude exceeds 2^53, otherwise
    /// a plain decimal.
    /// </summary>
    internal static string SwiftDescription(double value)
    {
        if (value == 0) return "0"; // +0.0 and -0.0 both encode as `0`
        var negative = value < 0;
        var magnitude = Math.Abs(value);
        var roundTrip = magnitude.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

        // "R" yields "d.ddde±x", "ddd.ddd", or "0.0ddd": a significand and a power of ten.
        var exponentAt = roundTrip.IndexOfAny(['E', 'e']);
        var mantissa = exponentAt < 0 ? roundTrip : roundTrip[..exponentAt];
        var exponent = exponentAt < 0 ? 0 : int.Parse(roundTrip[(exponentAt + 1)..], System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture);

        var dot = mantissa.IndexOf('.');
        var whole = dot < 0 ? mantissa : mantissa[..dot];
        var frac = dot < 0 ? "" : mantissa[(dot + 1)..];
        var digits = (whole + frac).TrimStart('0');
        // For example, "0.0012" gives whole+frac "00012", digits "12" and leading 3, so
        // decimalExponent is 1 + 0 − 3 = −2, meaning 0.12 × 10^−2.
        var leading = (whole + frac).Length - digits.Length;
        var decimalExponent = whole.Length + exponent - leading;
        digits = digits.TrimEnd('0');
        if (digits.Length == 0) return "0";

        var body = new StringBuilder();
        if (negative) body.Append('-');
        // For example, 0.00001 yields "R" text "1E-05" and decimalExponent 1 − 5 = −4, so it
        // prints as "1e-05". In the same way 1e20 prints as "1e+20", while 0.0001 (decimalExponent
        // −3) stays "0.0001".
        if (decimalExponent < -3 || magnitude > TwoPow53)
        {
            body.Append(digits[0]);
            if (digits.Length > 1) body.Append('.').Append(digits, 1, digits.Length - 1);
            // scale moves from the 0.d form to d.ddd form. The "00" format pads the exponent to at
            // least two digits, and three-digit exponents are written in full.
            var scale = decimalExponent - 1;
            body.Append('e').Append(scale < 0 ? '-' : '+').Append(Math.Abs(scale).ToString("00", System.Globalization.CultureInfo.InvariantCulture));
        }
        else if (decimalExponent <= 0)
        {
            body.Append("0.").Append('0', -decimalExponent).Append(digits);
        }
        else if (digits.Length <= decimalExponent)
        {
            // For example, 2^53 from FormatNumber arrives with digits "9007199254740992" and
            // decimalExponent 16 and needs no padding; 100.0 passed directly gives "1" followed by
            // two zeros.
            body.Append(digits).Append('0', decimalExponent - digits.Length);
        }
        else
        {
            // Splits the digits at the decimal point; for example, 123.45 has digits "12345" and
            // decimalExponent 3.
            body.Append(digits, 0, decimalExponent).Append('.').Append(digits, decimalExponent, digits.Length - decimalExponent);
        }
        return body.ToString();
    }

    public static string FormatDate(DateTimeOffset date)
    {
        var utc = date.UtcDateTime;
        // Sub-millisecond ticks are dropped, not rounded, so 12:00:00.9996 UTC prints as
        // 12:00:00.999Z.
        var truncated = new DateTime(utc.Ticks - utc.Ticks % TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
        return truncated.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Parses and decodes in one step; a parse or shape failure is a CompanionJsonException.</summary>
    public static T Decode<T>(ReadOnlySpan<byte> utf8) where T : ICompanionJsonCodable<T> => T.FromJsonValue(Parse(utf8));

    /// <summary>
    /// Dates and bytes have no JSON type of their own, so they travel as strings in the forms that
    /// ParseDate and ParseBase64 read back.
    /// </summary>
    public static CompanionJsonValue DateValue(DateTimeOffset date) => CompanionJsonValue.FromString(FormatDate(date));
    public static CompanionJsonValue BytesValue(ReadOnlySpan<byte> bytes) => CompanionJsonValue.FromString(Convert.ToBase64String(bytes));

    /// <summary>
    /// Nesting deeper than 256 makes JsonDocument.Parse throw JsonException, which Parse reports as
    /// CompanionJsonException. The default options also reject comments and trailing commas.
    /// </summary>
    static readonly JsonDocumentOptions ParseOptions = new() { MaxDepth = 256 };

    public static CompanionJsonValue Parse(ReadOnlySpan<byte> utf8)
    {
        try
        {
            // FromArray and FromObject copy their lazy Select sequences immediately, which is what
            // allows the document to be disposed when this block ends.
            using var document = JsonDocument.Parse(utf8.ToArray(), ParseOptions);
            return FromElement(document.RootElement);
        }
        catch (JsonException error)
        {
            throw new CompanionJsonException("Not valid JSON.", error);
        }
    }

    /// <summary>
    /// Numbers beyond double range are rejected whether TryGetDouble fails or yields infinity.
    /// Large integers become the nearest double; for example, 9007199254740993 reads as
    /// 9007199254740992. Duplicate keys in the input collapse in FromObject.
    /// </summary>
    static CompanionJsonValue FromElement(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Null => CompanionJsonValue.Null,
        JsonValueKind.True => CompanionJsonValue.True,
        JsonValueKind.False => CompanionJsonValue.False,
        JsonValueKind.Number => element.TryGetDouble(out var number) && double.IsFinite(number)
            ? CompanionJsonValue.FromNumber(number)
            : throw new CompanionJsonException("A JSON number is out of range."),
        JsonValueKind.String => CompanionJsonValue.FromString(element.GetString()!),
        JsonValueKind.Array => CompanionJsonValue.FromArray(element.EnumerateArray().Select(FromElement)),
        JsonValueKind.Object => CompanionJsonValue.FromObject(element.EnumerateObject().Select(p => new KeyValuePair<string, CompanionJsonValue>(p.Name, FromElement(p.Value)))),
        _ => throw new CompanionJsonException("Unsupported JSON value."),
    };

    /// <summary>
    /// Requires a date, an uppercase T, hours, minutes and seconds, an optional fraction of any
    /// length, and Z or an offset such as +05:30 or +0530.
    /// </summary>
    static readonly Regex DatePattern = new(
        @"^(\d{4})-(\d{2})-(\d{2})T(\d{2}):(\d{2}):(\d{2})(?:\.(\d+))?(Z|[+-]\d{2}:?\d{2})$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns null when the text does not match or names an impossible value: month 13, hour 24,
    /// an offset hour over 23, or an offset DateTimeOffset refuses. The result is converted to UTC.
    /// </summary>
    public static DateTimeOffset? ParseDate(string text)
    {
        var m = DatePattern.Match(text);
        // Part is called only after the Success check below, so every group it reads has matched.
        int Part(int group) => int.Parse(m.Groups[group].Value, System.Globalization.CultureInfo.InvariantCulture);
        if (!m.Success) return null;
        try
        {
            var offset = TimeSpan.Zero;
            var zone = m.Groups[8].Value;
            if (zone != "Z")
            {
                // With the colon removed, the zone always has four digits; for example, "-05:30"
                // becomes "0530", that is 5 h 30 min, negated below.
                var digits = zone[1..].Replace(":", "");
                var hours = int.Parse(digits[..2], System.Globalization.CultureInfo.InvariantCulture);
                var minutes = int.Parse(digits[2..], System.Globalization.CultureInfo.InvariantCulture);
                if (hours > 23 || minutes > 59) return null;
                offset = new TimeSpan(hours, minutes, 0);
                if (zone[0] == '-') offset = -offset;
            }
            var second = Part(6);
            if (second > 59) return null; // leap seconds are rejected
            var date = new DateTimeOffset(Part(1), Part(2), Part(3), Part(4), Part(5), second, offset);
            if (m.Groups[7].Success)
            {
                var fraction = m.Groups[7].Value;
                // The fraction is fitted to seven digits, the 100 ns tick resolution. ".5" pads to
                // 5000000 ticks (0.5 s), and ".123456789" is cut, not rounded, to 1234567 ticks.
                fraction = fraction.Length > 7 ? fraction[..7] : fraction.PadRight(7, '0');
                // Adding ticks can push past DateTimeOffset's range; that exception is caught
                // below and turns into null.
                date = date.AddTicks(long.Parse(fraction, System.Globalization.CultureInfo.InvariantCulture));
            }
            // Keeps the same instant with a zero offset; for example, 12:00+02:00 comes back as
            // 10:00+00:00.
            return date.ToUniversalTime();
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    // Strict standard base64: multiple of 4, alphabet plus padding only.
    public static byte[]? ParseBase64(string text)
    {
        // Checking length and alphabet first rejects whitespace, which Convert would otherwise
        // skip, and the URL-safe '-' and '_'. An empty string passes and decodes to an empty
        // array, not null.
        if (text.Length % 4 != 0) return null;
        foreach (var ch in text)
        {
            if (!(ch is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '+' or '/' or '=')) return null;
        }
        // The buffer holds three bytes per four characters. Padding makes written smaller; for
        // example, a final group with one '=' fills 2 of its 3 bytes. A misplaced '=' makes the
        // decode fail and returns null.
        var buffer = new byte[(text.Length / 4) * 3];
        return Convert.TryFromBase64String(text, buffer, out var written)
            ? buffer[..written]
            : null;
    }
}

/// <summary>
/// Collects members in call order and hands them to FromObject at Build, so a repeated key keeps
/// its last value. Encoding later sorts the keys anyway.
/// </summary>
public sealed class CompanionJsonObjectBuilder
{
    readonly List<KeyValuePair<string, CompanionJsonValue>> _members = new();

    public CompanionJsonObjectBuilder Add(string key, CompanionJsonValue value) { _members.Add(new(key, value)); return this; }
    public CompanionJsonObjectBuilder Add(string key, string value) => Add(key, CompanionJsonValue.FromString(value));
    public CompanionJsonObjectBuilder Add(string key, int value) => Add(key, CompanionJsonValue.FromNumber(value));
    public CompanionJsonObjectBuilder Add(string key, bool value) => Add(key, CompanionJsonValue.FromBool(value));
    public CompanionJsonObjectBuilder Add(string key, DateTimeOffset value) => Add(key, CompanionJson.DateValue(value));
    public CompanionJsonObjectBuilder Add(string key, ICompanionJsonEncodable value) => Add(key, value.ToJsonValue());

    public CompanionJsonObjectBuilder Add<T>(string key, IEnumerable<T> items) where T : ICompanionJsonEncodable =>
        Add(key, CompanionJsonValue.FromArray(items.Select(i => i.ToJsonValue())));

    /// <summary>
    /// Each AddIfPresent leaves the key out instead of writing JSON null; CompanionJsonObjectReader
    /// treats the two the same.
    /// </summary>
    public CompanionJsonObjectBuilder AddIfPresent(string key, string? value) => value is null ? this : Add(key, value);
    public CompanionJsonObjectBuilder AddIfPresent(string key, int? value) => value is null ? this : Add(key, value.Value);
    public CompanionJsonObjectBuilder AddIfPresent(string key, DateTimeOffset? value) => value is null ? this : Add(key, value.Value);
    public CompanionJsonObjectBuilder AddIfPresent(string key, ICompanionJsonEncodable? value) => value is null ? this : Add(key, value);

    /// <summary>
    /// CompanionJsonValue.Null is an instance, not C# null, so passing it here still adds the key
    /// with a JSON null.
    /// </summary>
    public CompanionJsonObjectBuilder AddIfPresent(string key, CompanionJsonValue? value) => value is null ? this : Add(key, value);

    /// <summary>
    /// FromObject copies the list into a new dictionary, so later Add calls do not change a value
    /// already built.
    /// </summary>
    public CompanionJsonValue Build() => CompanionJsonValue.FromObject(_members);
}

/// <summary>
/// Required accessors throw CompanionJsonException for a missing key, a null value or the wrong
/// type. Optional accessors return null for a missing key or JSON null but still throw on the wrong
/// type; for example, OptionalString on a number throws.
/// </summary>
public sealed class CompanionJsonObjectReader
{
    readonly IReadOnlyDictionary<string, CompanionJsonValue> _members;
    public CompanionJsonObjectReader(CompanionJsonValue value)
    {
        if (value.Kind != CompanionJsonKind.Object)
            throw new CompanionJsonException($"Expected a JSON object, found {value.Kind}.");
        _members = value.AsObject;
    }

    /// <summary>
    /// A key that is present with a null value counts as absent.
    /// </summary>
    public bool Contains(string key) => _members.TryGetValue(key, out var v) && v.Kind != CompanionJsonKind.Null;

    public CompanionJsonValue Required(string key) =>
        _members.TryGetValue(key, out var v) && v.Kind != CompanionJsonKind.Null
            ? v
            : throw new CompanionJsonException($"Missing key '{key}'.");

    public CompanionJsonValue? Optional(string key) => _members.TryGetValue(key, out var v) && v.Kind != CompanionJsonKind.Null ? v : null;
    /// <summary>
    /// Raw is the only accessor that tells null from absent: it returns the Null instance for a
    /// JSON null and C# null for a missing key.
    /// </summary>
    public CompanionJsonValue? Raw(string key) => _members.TryGetValue(key, out var v) ? v : null;

    public string String(string key) => AsString(key, Required(key));
    public string? OptionalString(string key) => Optional(key) is { } v ? AsString(key, v) : null;

    public int Int(string key) => AsInt(key, Required(key));
    public int? OptionalInt(string key) => Optional(key) is { } v ? AsInt(key, v) : null;

    public bool Bool(string key)
    {
        var v = Required(key);
        if (v.Kind != CompanionJsonKind.Bool) throw Mismatch(key, "bool", v);
        return v.AsBool;
    }

    public DateTimeOffset Date(string key) => AsDate(key, Required(key));
    public DateTimeOffset? OptionalDate(string key) => Optional(key) is { } v ? AsDate(key, v) : null;

    /// <summary>
    /// The value must be a string and must also pass ParseBase64's strict check.
    /// </summary>
    public byte[] Bytes(string key) => CompanionJson.ParseBase64(String(key))
        ?? throw new CompanionJsonException($"Key '{key}' is not base64.");

    public T Decode<T>(string key) where T : ICompanionJsonCodable<T> => T.FromJsonValue(Required(key));
    /// <summary>
    /// The class constraint is what makes T? mean a nullable reference here.
    /// </summary>
    public T? OptionalDecode<T>(string key) where T : class, ICompanionJsonCodable<T> => Optional(key) is { } v ? T.FromJsonValue(v) : null;

    /// <summary>
    /// The element function runs eagerly on every item through ToArray, and any exception it throws
    /// propagates to the caller.
    /// </summary>
    public IReadOnlyList<T> Array<T>(string key, Func<CompanionJsonValue, T> element) => AsArray(key, Required(key), element);
    public IReadOnlyList<T>? OptionalArray<T>(string key, Func<CompanionJsonValue, T> element) => Optional(key) is { } v ? AsArray(key, v, element) : null;

    public static string AsString(string key, CompanionJsonValue v)
    {
        if (v.Kind != CompanionJsonKind.String) throw Mismatch(key, "string", v);
        return v.AsString;
    }

    public static int AsInt(string key, CompanionJsonValue v)
    {
        if (v.Kind != CompanionJsonKind.Number) throw Mismatch(key, "integer", v);
        var number = v.AsNumber;
        // For example, 3.0 gives 3, while 3.5 and 2147483648 throw. -0.0 passes and becomes 0.
        if (Math.Round(number) != number || number is < int.MinValue or > int.MaxValue)
            throw new CompanionJsonException($"Key '{key}' is not an integer.");
        return (int)number;
    }

    public static DateTimeOffset AsDate(string key, CompanionJsonValue v) =>
        CompanionJson.ParseDate(AsString(key, v)) ?? throw new CompanionJsonException($"Key '{key}' is not an ISO 8601 date.");

    static IReadOnlyList<T> AsArray<T>(string key, CompanionJsonValue v, Func<CompanionJsonValue, T> element)
    {
        if (v.Kind != CompanionJsonKind.Array) throw Mismatch(key, "array", v);
        return v.AsArray.Select(element).ToArray();
    }

    static CompanionJsonException Mismatch(string key, string expected, CompanionJsonValue found) =>
        new($"Key '{key}' should be a {expected}, found {found.Kind}.");
}

/// <summary>
/// A tagged union: Kind selects which private field holds the payload. Each As accessor throws
/// CompanionJsonException when read for any other kind.
/// </summary>
public sealed class CompanionJsonValue : IEquatable<CompanionJsonValue>
{
    /// <summary>
    /// FromBool returns these shared instances, so booleans never allocate new values.
    /// </summary>
    public static readonly CompanionJsonValue Null = new(CompanionJsonKind.Null);
    public static readonly CompanionJsonValue True = new(CompanionJsonKind.Bool) { _bool = true };
    public static readonly CompanionJsonValue False = new(CompanionJsonKind.Bool);

    private CompanionJsonValue(CompanionJsonKind kind) { Kind = kind; }

    public CompanionJsonKind Kind { get; }
    bool _bool;
    double _number;
    string? _string;
    IReadOnlyList<CompanionJsonValue>? _array;
    IReadOnlyDictionary<string, CompanionJsonValue>? _object;

    public static CompanionJsonValue FromBool(bool value) => value ? True : False;
    public static CompanionJsonValue FromNumber(double value) => new(CompanionJsonKind.Number) { _number = value };
    public static CompanionJsonValue FromString(string value) => new(CompanionJsonKind.String) { _string = value ?? throw new ArgumentNullException(nameof(value)) };
    /// <summary>
    /// ToArray copies the items and runs any lazy sequence at once.
    /// </summary>
    public static CompanionJsonValue FromArray(IEnumerable<CompanionJsonValue> items) => new(CompanionJsonKind.Array) { _array = items.ToArray() };
    public static CompanionJsonValue FromObject(IEnumerable<KeyValuePair<string, CompanionJsonValue>> members)
    {
        var dictionary = new Dictionary<string, CompanionJsonValue>(StringComparer.Ordinal);
        foreach (var (key, value) in members) dictionary[key] = value; // duplicate keys collapse, the last one wins
        return new(CompanionJsonKind.Object) { _object = dictionary };
    }

    public bool AsBool => Kind == CompanionJsonKind.Bool ? _bool : throw WrongKind(CompanionJsonKind.Bool);
    public double AsNumber => Kind == CompanionJsonKind.Number ? _number : throw WrongKind(CompanionJsonKind.Number);
    public string AsString => Kind == CompanionJsonKind.String ? _string! : throw WrongKind(CompanionJsonKind.String);
    public IReadOnlyList<CompanionJsonValue> AsArray => Kind == CompanionJsonKind.Array ? _array! : throw WrongKind(CompanionJsonKind.Array);
    public IReadOnlyDictionary<string, CompanionJsonValue> AsObject => Kind == CompanionJsonKind.Object ? _object! : throw WrongKind(CompanionJsonKind.Object);

    public static CompanionJsonValue Encoding(ICompanionJsonEncodable payload) => payload.ToJsonValue();

    /// <summary>
    /// Equality is deep: arrays compare element by element in order, and objects compare by key set
    /// and values regardless of insertion order.
    /// </summary>
    public bool Equals(CompanionJsonValue? other)
    {
        if (ReferenceEquals(this, other)) return true;
        if (other is null || other.Kind != Kind) return false;
        return Kind switch
        {
            CompanionJsonKind.Null => true,
            CompanionJsonKind.Bool => _bool == other._bool,
            // Also treats NaN as equal to NaN.
            CompanionJsonKind.Number => _number.Equals(other._number) || _number == other._number,
            CompanionJsonKind.String => string.Equals(_string, other._string, StringComparison.Ordinal),
            CompanionJsonKind.Array => _array!.Count == other._array!.Count && _array.SequenceEqual(other._array),
            _ => _object!.Count == other._object!.Count && _object.All(pair => other._object.TryGetValue(pair.Key, out var o) && pair.Value.Equals(o)),
        };
    }

    public override bool Equals(object? obj) => Equals(obj as CompanionJsonValue);

    public override int GetHashCode() => Kind switch
    {
        CompanionJsonKind.Bool => HashCode.Combine(Kind, _bool),
        CompanionJsonKind.Number => HashCode.Combine(Kind, _number == 0 ? 0d : _number),
        CompanionJsonKind.String => HashCode.Combine(Kind, StringComparer.Ordinal.GetHashCode(_string!)),
        CompanionJsonKind.Array => HashCode.Combine(Kind, _array!.Count),
        CompanionJsonKind.Object => HashCode.Combine(Kind, _object!.Count),
        _ => Kind.GetHashCode(),
    };

    /// <summary>
    /// Shows only the kind; EncodeToString gives the content.
    /// </summary>
    public override string ToString() => $"CompanionJsonValue({Kind})";

    CompanionJsonException WrongKind(CompanionJsonKind expected) => new(
        $"Expected a JSON {expected}, found {Kind}.");
}

public sealed class CompanionJsonException : Exception
{
    public CompanionJsonException(string message) : base(message) { }
    public CompanionJsonException(string message, Exception inner) : base(message, inner) { }
}
