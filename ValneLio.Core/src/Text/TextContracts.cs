namespace ValneLio.Core.Text;

/// <summary>How good a stated time or space complexity is.</summary>
public enum ComplexityRating
{
    Unknown,
    Good,
    Fair,
    Poor,
}

/// <summary>The colour class of a highlighted code token.</summary>
public enum SyntaxToken
{
    Plain,
    Keyword,
    Builtin,
    Function,
    String,
    Number,
    Comment,
}

/// <summary>The lexical rules <see cref="SyntaxHighlighter"/> applies to one language.</summary>
public sealed class SyntaxLanguage
{
    /// <summary>
    /// The sets use the default string comparer, so membership is case-sensitive. Languages that
    /// don't set them have no keywords, builtins or name introducers. Every property has a private
    /// init, so only the initializers in this class set it, and each predefined language stays
    /// fixed once built.
    /// </summary>
    public IReadOnlySet<string> Keywords { get; private init; } = new HashSet<string>();
    public IReadOnlySet<string> Builtins { get; private init; } = new HashSet<string>();
    /// <summary>Keywords after which the next word is a defined name (def, fn, func…).</summary>
    public IReadOnlySet<string> NameIntroducers { get; private init; } = new HashSet<string>();
    public IReadOnlyList<string> LineComments { get; private init; } = ["//"];
    public (string Open, string Close)? BlockComment { get; private init; } = ("/*", "*/");
    public IReadOnlySet<char> Quotes { get; private init; } = new HashSet<char> { '"', '\'' };
    public bool CaseInsensitive { get; private init; }
    public bool CallsAreFunctions { get; private init; } = true;
    public bool HashCommentNeedsBoundary { get; private init; }
    public bool MultilineBacktick { get; private init; }
    public bool PythonStrings { get; private init; }
    public bool SingleQuoteIsChar { get; private init; }
    public bool TripleQuotes { get; private init; }

    /// <summary>
    /// Splits on single spaces and drops empty pieces, so doubled spaces do no harm. A word listed
    /// twice is stored once.
    /// </summary>
    private static HashSet<string> Words(string words) => [.. words.Split(' ', StringSplitOptions.RemoveEmptyEntries)];

    /// <summary>
    /// A null BlockComment leaves Python with no block comments; only "#" starts a comment.
    /// </summary>
    private static readonly SyntaxLanguage Python = new()
    {
        Keywords = Words("and as assert async await break class continue def del elif else except finally for from global if import in is lambda nonlocal not or pass raise return try while with yield None True False"),
        Builtins = Words("abs all any bool dict enumerate filter float int len list map max min print range reversed set sorted str sum tuple zip"),
        NameIntroducers = Words("def class"),
        LineComments = ["#"],
        BlockComment = null,
        PythonStrings = true,
    };

    private static readonly SyntaxLanguage CFamily = new()
    {
        Keywords = Words("auto bool break case char class const continue default delete do double else enum false for if inline int long namespace new nullptr private protected public return short signed sizeof static struct switch template this true typedef typename unsigned using virtual void while"),
        Builtins = Words("std vector map unordered_map set unordered_set string pair queue stack deque priority_queue min max sort swap size_t"),
        SingleQuoteIsChar = true,
    };

    /// <summary>
    /// Kotlin tags resolve to these rules as well.
    /// </summary>
    private static readonly SyntaxLanguage Java = new()
    {
        Keywords = Words("abstract boolean break byte case catch char class continue default do double else enum extends false final finally float for if implements import int interface long new null package private protected public return short static super switch this throw throws true try var void while"),
        Builtins = Words("String Integer Long Math List ArrayList Map HashMap Set HashSet Arrays Collections Deque ArrayDeque Queue LinkedList StringBuilder System"),
        SingleQuoteIsChar = true,
        TripleQuotes = true,
    };

    private static readonly SyntaxLanguage CSharp = new()
    {
        Keywords = Words("abstract as base bool break case catch char class const continue default do double else enum false finally float for foreach if in int interface internal is long namespace new null out override private protected public readonly record ref return static string struct switch this throw true try using var virtual void while"),
        Builtins = Words("List Dictionary HashSet Math Array String Console Queue Stack"),
        SingleQuoteIsChar = true,
        TripleQuotes = true,
    };

    /// <summary>
    /// TypeScript tags resolve to these rules too. The backtick is a third quote character here.
    /// </summary>
    private static readonly SyntaxLanguage JavaScript = new()
    {
        Keywords = Words("async await break case catch class const continue default delete do else export extends false finally for function if import in instanceof let new null return switch this throw true try typeof undefined var void while yield"),
        Builtins = Words("Array Math Map Set Object String Number JSON console Infinity"),
        NameIntroducers = Words("function class"),
        Quotes = new HashSet<char> { '"', '\'', '`' },
        MultilineBacktick = true,
    };

    /// <summary>
    /// Go allows both single-quoted chars and multiline backtick strings.
    /// </summary>
    private static readonly SyntaxLanguage Go = new()
    {
        Keywords = Words("break case chan const continue default defer else fallthrough for func go goto if import interface map package range return select struct switch type var nil true false"),
        Builtins = Words("append cap copy delete len make max min new panic print println int string bool byte rune float64 int64 error"),
        NameIntroducers = Words("func type"),
        Quotes = new HashSet<char> { '"', '\'', '`' },
        SingleQuoteIsChar = true,
        MultilineBacktick = true,
    };

    private static readonly SyntaxLanguage Rust = new()
    {
        Keywords = Words("as break const continue crate else enum false fn for if impl in let loop match mod move mut pub ref return self Self static struct trait true type unsafe use where while"),
        Builtins = Words("Vec String HashMap HashSet Option Some None Result Ok Err Box usize i32 i64 u32 u64 f64 bool"),
        NameIntroducers = Words("fn struct enum trait"),
        SingleQuoteIsChar = true,
    };

    private static readonly SyntaxLanguage Sql = new()
    {
        Keywords = Words("select from where and or not in is null join left right inner outer on group by order having limit offset as distinct union all insert into values update set delete create table case when then else end asc desc with"),
        Builtins = Words("count sum avg min max coalesce round"),
        LineComments = ["--"],
        CaseInsensitive = true,
        CallsAreFunctions = false,
    };

    /// <summary>The rules for a code fence's tag, or null for a language this does not highlight.</summary>
    public static SyntaxLanguage? Named(string? tag) => tag?.Trim().ToLowerInvariant() switch
    {
        "python" or "py" or "python3" => Python,
        "c" or "cpp" or "c++" or "cc" or "h" or "hpp" => CFamily,
        "java" or "kotlin" or "kt" => Java,
        "csharp" or "cs" or "c#" => CSharp,
        "javascript" or "js" or "typescript" or "ts" => JavaScript,
        "go" or "golang" => Go,
        "rust" or "rs" => Rust,
        "sql" or "mysql" or "postgresql" => Sql,
        _ => null,
    };
}
