/*
 * Reads a complexity expression in two stages: the constructor normalizes and tokenizes the text
 * once, and Parse walks that token list with one shared cursor. Expression handles sums and
 * differences, Term handles explicit and implicit products and quotients, Power handles factorials
 * and exponents, and Atom handles numbers, sizes, logarithms, roots, min/max calls and
 * parentheses. Each level returns a ComplexityGrowth or null, and any null aborts the whole parse.
 * A parse succeeds only when every token has been consumed.
 */
using System.Globalization;

namespace ValneLio.Core.Text;

// Recursive-descent parser for a single complexity expression. Every size-like symbol
// collapses to n, so the parser only tracks the growth ceiling: the polynomial degree and a
// flag for factorial-grade growth. Sums combine by maximum, products add degrees and
// divisions subtract them, never below zero. Anything it cannot read yields null.
internal sealed class ComplexityGrowthParser
{
    // A letter run of at most three letters that is not one of these words is read as a
    // product of single-letter sizes; a known word or a longer run is a single size.
    private static readonly HashSet<string> Words = new(
        ["len", "num", "sum", "cap", "row", "col", "key", "val", "dim", "max", "min"]);

    /// <summary>
    /// Single-character operators and punctuation; any other character that is not a letter, digit,
    /// dot or space makes Tokenize return null, so the parse fails.
    /// </summary>
    private static readonly Dictionary<char, Kind> Symbols = new()
    {
        ['+'] = Kind.Plus, ['-'] = Kind.Minus, ['*'] = Kind.Times, ['/'] = Kind.Divide,
        ['^'] = Kind.Caret, ['!'] = Kind.Bang,
        [','] = Kind.Comma, ['_'] = Kind.Underscore, ['('] = Kind.Open, [')'] = Kind.Close
    };

    /// <summary>
    /// Built once in the constructor and left empty instead of null after a tokenizing failure, so
    /// Next and Atom can index it.
    /// </summary>
    private readonly List<Token> _tokens;
    /// <summary>
    /// Set when tokenizing failed or produced no tokens, as on empty or all-whitespace text, so
    /// Parse returns null without reading.
    /// </summary>
    private readonly bool _failed;
    /// <summary>
    /// Cursor shared by every parsing method and never reset; a second Parse call starts at the
    /// end, where Atom finds no token and the result is null.
    /// </summary>
    private int _position;

    public ComplexityGrowthParser(string text)
    {
        var tokens = Tokenize(text);
        _tokens = tokens ?? [];
        _failed = tokens is null || tokens.Count == 0;
    }

    // Returns null rather than a neutral answer whenever the expression is unreadable, so a
    // failed parse is distinguishable from a genuinely constant one.
    public ComplexityGrowth? Parse()
    {
        if (_failed)
            return null;
        var result = Expression();
        // Leftover tokens mean only a prefix was understood, as in "n )", so the result is
        // rejected.
        return result is not null && _position == _tokens.Count ? result : null;
    }

    private static List<Token>? Tokenize(string text)
    {
        var normalized = new List<char>();
        // Lowercasing lets LOG and N match the lower-case prefixes and Words; superscripts become
        // caret exponents, so n² reads as n^2, and subscript digits are dropped, so log₂n reads as
        // log n.
        foreach (var c in text.ToLowerInvariant())
        {
            switch (c)
            {
                case '²': normalized.AddRange("^2"); break;
                case '³': normalized.AddRange("^3"); break;
                case '⁴': normalized.AddRange("^4"); break;
                case 'ⁿ': normalized.AddRange("^n"); break;
                case 'ᵏ': normalized.AddRange("^k"); break;
                case '·' or '×' or '•' or '∗' or '⋅': normalized.Add('*'); break;
                case '√': normalized.AddRange("sqrt"); break;
                case '–' or '−': normalized.Add('-'); break;
                case >= '₀' and <= '₉': break;
                default: normalized.Add(c); break;
            }
        }

        var tokens = new List<Token>();
        var i = 0;
        while (i < normalized.Count)
        {
            var c = normalized[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else if (char.IsNumber(c) || c == '.')
            {
                // Takes the longest run of digits and dots; a run that is not one number, such as
                // "1.2.3", fails the whole tokenization.
                var end = i;
                while (end < normalized.Count && (char.IsNumber(normalized[end]) || normalized[end] == '.'))
                    end++;
                if (!double.TryParse(new string(normalized.GetRange(i, end - i).ToArray()),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                    return null;
                tokens.Add(new Token(Kind.Number, number));
                i = end;
            }
            else if (char.IsLetter(c))
            {
                var end = i;
                while (end < normalized.Count && char.IsLetter(normalized[end])) end++;
                // Looks past whitespace, so "max (a, b)" is still read as a call.
                var followedByParen = EndsWithParen(normalized, end);
                tokens.AddRange(LetterRun(new string(normalized.GetRange(i, end - i).ToArray()), followedByParen));
                i = end;
            }
            else
            {
                if (!Symbols.TryGetValue(c, out var kind))
                    return null;
                tokens.Add(new Token(kind));
                i++;
            }
        }
        return tokens;
    }

    private static bool EndsWithParen(List<char> text, int end)
    {
        while (end < text.Count && char.IsWhiteSpace(text[end])) end++;
        return end < text.Count && text[end] == '(';
    }

    private static List<Token> LetterRun(string run, bool followedByParen)
    {
        // Elsewhere max and min fall through to Words and read as one size.
        if (followedByParen && run is "min" or "max")
            return [new Token(Kind.MinMax)];

        var tokens = new List<Token>();
        var pending = "";

        void Flush()
        {
            if (pending.Length == 0)
                return;
            // For example "nm" gives two Size tokens, which Term multiplies into degree 2, while
            // "len" or "nodes" gives a single Size.
            if (pending.Length <= 3 && !Words.Contains(pending))
                for (var i = 0; i < pending.Length; i++)
                    tokens.Add(new Token(Kind.Size));
            else
                tokens.Add(new Token(Kind.Size));
            pending = "";
        }

        while (run.Length > 0)
        {
            // log is split out wherever it appears in the run, so "nlogn" yields Size, Log, Size.
            if (run.StartsWith("log", StringComparison.Ordinal))
            {
                Flush();
                tokens.Add(new Token(Kind.Log));
                run = run[3..];
            }
            else if (run.StartsWith("sqrt", StringComparison.Ordinal))
            {
                Flush();
                tokens.Add(new Token(Kind.Sqrt));
                run = run[4..];
            }
            else if (run.StartsWith("lg", StringComparison.Ordinal)
                     && pending.Length == 0
                     && run.Length <= 3)
            {
                // lg counts only with no letters pending and at most one letter after it, as in
                // "lgn"; inside "algo" the letters stay part of a size.
                Flush();
                tokens.Add(new Token(Kind.Log));
                run = run[2..];
            }
            else
            {
                // Letters that start no function name accumulate until the next function or the
                // end of the run.
                pending += run[0];
                run = run[1..];
            }
        }
        Flush();
        return tokens;
    }

    /// <summary>
    /// Null at the end of input, which no comparison with a Kind matches.
    /// </summary>
    private Kind? Next => _position < _tokens.Count ? _tokens[_position].Kind : null;

    private bool Take(Kind kind)
    {
        // Leaves the cursor in place when the kind differs, so callers can probe for optional
        // tokens.
        if (Next != kind)
            return false;
        _position++;
        return true;
    }

    /// <summary>
    /// Used for sums and min/max lists: the larger degree, super-polynomial if either side is.
    /// </summary>
    private static ComplexityGrowth Max(ComplexityGrowth a, ComplexityGrowth b) =>
        new(Math.Max(a.Degree, b.Degree), a.SuperPolynomial || b.SuperPolynomial);

    private ComplexityGrowth? Expression()
    {
        var result = Term();
        if (result is null)
            return null;
        // Minus is read like plus, so "n^2 - n" keeps degree 2.
        while (Next is Kind.Plus or Kind.Minus)
        {
            _position++;
            var rhs = Term();
            if (rhs is null)
                return null;
            result = Max(result.Value, rhs.Value);
        }
        return result;
    }

    private ComplexityGrowth? Term()
    {
        var result = Power();
        if (result is null)
            return null;
        // A token that can start an atom continues the product with no operator, so "2n", "n log
        // n" and "n(n+1)" are products; "n(n+1)" ends with degree 2.
        while (Next is var next && next is not null && next is Kind.Times or Kind.Divide or Kind.Number or Kind.Size or Kind.Log or Kind.Sqrt or Kind.MinMax or Kind.Open)
        {
            bool divide;
            if (next is Kind.Times)
            {
                divide = false;
                _position++;
            }
            else if (next is Kind.Divide)
            {
                divide = true;
                _position++;
            }
            else
            {
                // The cursor stays on the factor's first token for Power to read.
                divide = false;
            }
            var factor = Power();
            if (factor is null)
                return null;

            // a divisor shrinks a term, but never past the zero floor.
            result = new ComplexityGrowth(
                Math.Max(0, result.Value.Degree + (divide ? -factor.Value.Degree : factor.Value.Degree)),
                result.Value.SuperPolynomial || (!divide && factor.Value.SuperPolynomial));
        }
        return result;
    }

    private ComplexityGrowth? Power()
    {
        var atom = Atom();
        if (atom is null)
            return null;
        var result = atom.Value;

        // A factorial of anything growing, like n!, becomes super-polynomial with degree 0; a
        // factorial of a constant stays constant.
        if (Take(Kind.Bang))
            result = result.Degree > 0 || result.SuperPolynomial
                ? new ComplexityGrowth(0, true)
                : ComplexityGrowth.Constant;

        if (!Take(Kind.Caret))
            return result;

        // Recursing into Power makes exponents right-associative, so 2^n^2 reads as 2^(n^2).
        var exponent = Power();
        if (exponent is null)
            return null;
        var e = exponent.Value;
        if (e.Degree > 0 || e.SuperPolynomial)
        {
            // a growing exponent makes the term super-polynomial unless the base is a
            // constant of at most one.
            var superPolynomial = result.Degree > 0 || result.SuperPolynomial || (result.Value ?? 2) > 1;
            // A base with no literal value counts as 2, so 1^n stays constant while 2^n and n^n
            // are super-polynomial.
            return superPolynomial ? new ComplexityGrowth(0, true) : ComplexityGrowth.Constant;
        }
        // A constant exponent must carry a literal value; the degree scales by it, so n^2 gives 2
        // and n^0.5 gives 0.5.
        if (e.Value is not double power)
            return null;
        return new ComplexityGrowth(result.Degree * power, result.SuperPolynomial);
    }

    private ComplexityGrowth? Atom()
    {
        if (_position >= _tokens.Count)
            return null;
        // The token is consumed before the switch, so each case reads what follows it.
        var token = _tokens[_position++];
        switch (token.Kind)
        {
            case Kind.Number:
                // Keeps the literal so Power can use it as an exponent or judge it as a base.
                return new ComplexityGrowth(0, false, token.Value);

            case Kind.Size:
                return new ComplexityGrowth(1, false);

            case Kind.Log:
                // a logarithm of a polynomial stays below any positive degree, so only the
                // log of a super-polynomial argument counts, and then as linear.
                if (Take(Kind.Caret))
                {
                    // An exponent on log, as in log^2 n, must be a number and is skipped.
                    if (Next is not Kind.Number)
                        return null;
                    _position++;
                }
                if (Take(Kind.Underscore))
                {
                    // A subscript base, as in log_2 n, must be a number and is skipped.
                    if (Next is not Kind.Number)
                        return null;
                    _position++;
                }
                // A bare number before a size or '(' is taken as the base, so "log2n" reads as log
                // of n.
                if (Next is Kind.Number && _position + 1 < _tokens.Count &&
                    (_tokens[_position + 1].Kind is Kind.Size or Kind.Open))
                    _position++;
                var argument = LogArgument();
                // A log with no readable argument, such as a trailing log, still counts as
                // constant and consumes nothing more.
                if (argument is null)
                    return ComplexityGrowth.Constant;
                // So log(n!) counts as degree 1, while log n and log(n^3) are constant.
                return argument.Value.SuperPolynomial ? new ComplexityGrowth(1, false) : ComplexityGrowth.Constant;

            case Kind.Sqrt:
                // Unlike log, sqrt fails without an argument; sqrt(n^3) gives degree 1.5.
                var root = LogArgument();
                if (root is null)
                    return null;
                return new ComplexityGrowth(root.Value.Degree / 2.0, root.Value.SuperPolynomial);

            // Both min and max keep the largest growth among their comma-separated arguments, so
            // min(n, n^2) gives degree 2.
            case Kind.MinMax:
                if (!Take(Kind.Open)) return null;
                var largest = Expression();
                if (largest is null)
                    return null;
                while (Take(Kind.Comma))
                {
                    var next = Expression();
                    if (next is null)
                        return null;
                    largest = Max(largest.Value, next.Value);
                }
                if (!Take(Kind.Close))
                    return null;
                return largest;

            case Kind.Open:
                var inner = Expression();
                return inner is not null && Take(Kind.Close) ? inner : null;

            default:
                return null;
        }
    }

    /// <summary>
    /// Reads one argument with no implicit products or exponents, so "log n m" is (log n) times m
    /// and "sqrt n^3" is (sqrt n)^3.
    /// </summary>
    private ComplexityGrowth? LogArgument()
    {
        switch (Next)
        {
            case Kind.Size:
                _position++;
                return new ComplexityGrowth(1, false);
            case Kind.Number:
                var constant = _tokens[_position].Value;
                _position++;
                return new ComplexityGrowth(0, false, constant);
            case Kind.Open:
                _position++;
                var inner = Expression();
                return inner is not null && Take(Kind.Close) ? inner : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Size stands for any size-like name; MinMax marks a min or max directly before '('.
    /// </summary>
    private enum Kind
    {
        Number,
        Size,
        Log,
        Sqrt,
        MinMax,
        Plus,
        Minus,
        Times,
        Divide,
        Caret,
        Bang,
        Comma,
        Underscore,
        Open,
        Close
    }

    /// <summary>
    /// Value is read only for Number tokens; other kinds keep the default 0.
    /// </summary>
    private readonly record struct Token(Kind Kind, double Value = 0);
}
