/*
 * Decides whether one utterance asks for coding work, using only the word lists and flags of the
 * given lexicon. Classify splits the text into sentences of tokens and marks any sentence that
 * matches an Experience phrase. It then tries its tests in a fixed order: a direct request in any
 * sentence, a build request, a follow-up edit when a coding card is recent, and finally a screen
 * request. Every test works on lexicon matches with token Start and End positions and gaps between
 * them. Most tests also share the SelfVetoed check and the question-opening check.
 */
using System.Text.RegularExpressions;

namespace ValneLio.Live.Detection;

/// Classifies a whole utterance against a CodingLexicon - a locale, not an engine.
public sealed class CodingRequestRule(CodingLexicon lexicon)
{
    public const ulong FollowUpWindowNs = 900_000_000_000;
    public const ulong OfferWindowNs = 30_000_000_000;
    public const int LongLineWords = 8;
    public const int LongLineCharacters = 16;
    /// <summary>
    /// These are the token gaps allowed between a screen act and a screen reference; unspaced
    /// languages get the wider limit.
    /// </summary>
    internal const int ScreenRefGap = 3;
    internal const int ScreenRefGapUnspaced = 10;

    public CodingLexicon Lexicon { get; } = lexicon;

    public static CodingRequestRule? ForLanguage(string language)
    {
        var lexicon = CodingLexicon.ForLocale(language);
        // A locale with no lexicon yields no rule, so the static Classify returns null for it.
        return lexicon == null ? null : new CodingRequestRule(lexicon);
    }

    public bool HasLooseCue(string text) => Lexicon.HasLooseCue(text);
    public bool IsLongLine(string text) => Lexicon.IsLongLine(text);
    public bool IsOffer(string text) => Lexicon.IsOffer(text);
    public bool IsAffirmation(string text) => Lexicon.IsAffirmation(text);
    public bool IsGoAhead(string text) => Lexicon.IsGoAhead(text);

    /// The language's outcome; null means none.
    public static CodingIntent? Classify(string text, string? language, bool hasRecentCodingCard)
    {
        var rule = ForLanguage(language!);
        return rule?.Classify(text, hasRecentCodingCard);
    }

    public CodingIntent? Classify(string text, bool hasRecentCodingCard)
    {
        var doc = Lexicon.Document(text);
        if (doc.Count == 0) { return null; }
        // A sentence matching an Experience phrase is skipped by every test below, but other
        // sentences of the same text can still match.
        var vetoed = new bool[doc.Count];
        for (var i = 0; i < doc.Count; i++) { vetoed[i] = Lexicon.HasMatch(Lexicon.Experience, doc[i]); }

        // The order sets which outcome wins: any request test beats a follow-up, and a follow-up
        // is returned before the screen test runs, so a screen request with a recent card comes
        // back as FollowUp.
        for (var k = 0; k < doc.Count; k++) { if (!vetoed[k] && IsRequest(k, doc)) { return CodingIntent.Request; } }
        if (IsBuildRequest(doc, vetoed)) { return CodingIntent.Request; }
        if (hasRecentCodingCard)
        {
            for (var k = 0; k < doc.Count; k++) { if (!vetoed[k] && IsFollowUp(doc[k])) { return CodingIntent.FollowUp; } }
        }
        if (IsScreenRequest(doc, vetoed)) { return CodingIntent.Request; }
        return null;
    }

    /// <summary>
    /// Only a question word at token 0 or 1 counts as opening the sentence.
    /// </summary>
    private bool OpensWithWh(string[] s) => Lexicon.Matches(Lexicon.Wh, s).Any(m => m.Start <= 1);

    /// A screen act with a screen reference within a short gap of it.
    private bool IsScreenRequest(List<string[]> doc, bool[] vetoed)
    {
        var lx = Lexicon;
        if (lx.ScreenActs.Length == 0 || lx.ScreenRefs.Length == 0) { return false; }
        var anyOrder = lx.Code is "ja" or "ko";
        var maxGap = lx.Unspaced ? ScreenRefGapUnspaced : ScreenRefGap;
        for (var k = 0; k < doc.Count; k++)
        {
            if (vetoed[k]) { continue; }
            var s = doc[k];
            if (!lx.Unspaced && OpensWithWh(s)) { continue; } // a what-question asks "what", not for the work.
            var refs = lx.Matches(lx.ScreenRefs, s);
            if (refs.Count == 0) { continue; }
            foreach (var a in lx.Matches(lx.ScreenActs, s))
            {
                if (SelfVetoed(a, s)) { continue; }
                // A null gap never matches; outside ja and ko the reference must also start at or
                // after the act's end, so a reference placed before the act does not count.
                if (refs.Any(r => { var g = r.Gap(a); return g is { } gap && gap <= maxGap && (anyOrder || r.Start >= a.End); })) { return true; }
            }
        }
        return false;
    }

    /// Language × "main/pr" reference × repo noun × verb.
    private bool IsBuildRequest(List<string[]> doc, bool[] vetoed)
    {
        var lx = Lexicon;
        if (lx.BuildFrames.Length == 0 || lx.BuildNouns.Length == 0 || lx.BuildVerbs.Length == 0) { return false; }
        var anyOrder = lx.Code is "ja" or "ko";
        for (var k = 0; k < doc.Count; k++)
        {
            if (vetoed[k]) { continue; }
            var s = doc[k];
            var frames = lx.Matches(lx.BuildFrames, s);
            if (frames.Count == 0 || (!lx.Unspaced && OpensWithWh(s))) { continue; }
            // The repo noun and the verb may follow a line later: search the rest of the document from the reference on.
            var window = doc.Skip(k).SelectMany(x => x).ToArray();
            // Because window begins with sentence k, frame positions in s and noun and verb
            // positions in window share the same origin.
            var nouns = lx.Matches(lx.BuildNouns, window);
            var verbs = lx.Matches(lx.BuildVerbs, window);
            if (nouns.Count == 0 || verbs.Count == 0) { continue; }
            if (anyOrder)
            {
                // Here only a noun and a verb that do not overlap, in either order, are required;
                // the frame's position is not checked.
                if (verbs.Any(v => nouns.Any(n => n.Start >= v.End || v.Start >= n.End))) { return true; }
                continue;
            }
            foreach (var f in frames)
            {
                foreach (var n in nouns)
                {
                    // The noun must start at or after the frame's end, which gives the order
                    // frame, then noun, then verb.
                    if (n.Start <= f.Start || n.Start < f.End) { continue; }
                    // The verb must start at or after the noun's end; it may sit in a later
                    // sentence of window.
                    if (verbs.Any(v => v.Start > n.Start && v.Start >= n.End)) { return true; }
                }
            }
        }
        return false;
    }

    private bool IsFollowUp(string[] s)
    {
        var lx = Lexicon;
        if (!lx.Unspaced && OpensWithWh(s)) { return false; } // "do you see the error" asks about the error; the referent cue inside a question is not an edit cue
        // A follow-up word counts only together with a cue, a plain verb, a strong verb or a
        // direct phrase in the same sentence.
        if (lx.HasMatch(lx.FollowUps, s) && (lx.HasMatch(lx.FollowCues, s) || lx.HasMatch(lx.Verbs, s) || lx.HasMatch(lx.Strong, s) || lx.HasMatch(lx.Direct, s))) { return true; }
        var refs = lx.Matches(lx.Pronouns, s).Concat(lx.Matches(lx.Sames, s)).ToList();
        if (refs.Count == 0) { return false; }
        foreach (var v in lx.Matches(lx.EditVerbs, s))
        {
            if (SelfVetoed(v, s)) { continue; }
            // The edit verb must lie within a gap of at most one token of a pronoun or "same"
            // reference.
            if (refs.Any(o => { var gap = o.Gap(v); return gap is { } g && g <= 1; })) { return true; }
        }
        // With no adjacent reference, a sentence led by an edit verb can still qualify.
        return IsImperativeEdit(s, refs);
    }

    /// Language × imperative pronoun-free edit.
    private bool IsImperativeEdit(string[] s, List<CodingLexicon.Match> objects)
    {
        var lx = Lexicon;
        if (lx.Unspaced || (lx.Leads.Length == 0 && lx.Modifies.Length == 0)) { return false; }
        var covered = new bool[s.Length];
        // covered marks the tokens taken by lead phrases, so a head verb may be preceded by
        // leading words only.
        foreach (var m in lx.Matches(lx.Leads, s)) { for (var i = m.Start; i < m.End; i++) { covered[i] = true; } }
        var asks = lx.Matches(lx.Asks, s);
        bool SyntacticHead(CodingLexicon.Match v)
        {
            if (SelfVetoed(v, s)) { return false; }
            // Every token before the verb must be a lead token; a verb at position 0 passes at
            // once.
            for (var i = 0; i < v.Start; i++) { if (!covered[i]) { return false; } }
            // An ask phrase starting right where the verb ends disqualifies it.
            return !asks.Any(a => a.Start == v.End);
        }
        if (lx.Matches(lx.Modifies, s).Any(SyntacticHead)) { return true; }
        var heads = lx.Matches(lx.EditVerbs, s).Where(SyntacticHead).ToList();
        if (heads.Count == 0) { return false; }
        // A head verb within two tokens of a passed-in reference is enough; failing that, any
        // follow-up, object or screen word in the sentence will do.
        if (heads.Any(v => objects.Any(o => { var g = o.Gap(v); return g is { } gap && gap <= 2; }))) { return true; }
        return lx.HasMatch(lx.FollowUps, s) || lx.HasMatch(lx.Objects, s) || lx.HasMatch(lx.Screens, s);
    }

    private bool IsRequest(int si, List<string[]> doc)
    {
        var lx = Lexicon;
        var s = doc[si];
        if (!lx.Unspaced)
        {
            // In spaced languages, a question word in the first two tokens rejects the sentence
            // unless every such word begins a WhAsks match at the same position.
            var wh = lx.Matches(lx.Wh, s).Where(m => m.Start <= 1).ToList();
            if (wh.Count > 0)
            {
                var whAsks = lx.Matches(lx.WhAsks, s);
                if (!wh.All(w => whAsks.Any(a => a.Start == w.Start))) { return false; }
            }
        }
        // A direct phrase that is not self-vetoed is a request on its own.
        if (lx.Matches(lx.Direct, s).Any(m => !SelfVetoed(m, s))) { return true; }

        var objects = lx.Matches(lx.Objects, s).Concat(lx.Matches(lx.Screens, s)).ToList(); // a screen is as legitimate a thing to change as "a function"
        var pronouns = lx.Matches(lx.Pronouns, s);
        // Unspaced languages get wider limits: 24 and 8 tokens against 6 and 2.
        var window = lx.Unspaced ? 24 : 6;
        var pronounGap = lx.Unspaced ? 8 : 2;
        foreach (var v in lx.Matches(lx.Verbs, s))
        {
            if (SelfVetoed(v, s) || Inverted(v, s)) { continue; }
            if (objects.Any(o => { var g = o.Gap(v); return g is { } gap && gap <= window; })) { return true; }
            // A verb near a pronoun also needs an object or screen word within window, searched
            // across the whole document by Referenced.
            if (pronouns.Any(p => { var g = p.Gap(v); return g is { } gap && gap <= pronounGap; }) && Referenced(v)) { return true; }
        }

        foreach (var v in lx.Matches(lx.Strong, s))
        {
            if (SelfVetoed(v, s) || Inverted(v, s)) { continue; }
            // A strong verb needs a pronoun after it in spaced languages, or one in either order
            // when unspaced; failing that, a referenced object suffices.
            if (pronouns.Any(p => { var g = p.Gap(v); return (lx.Unspaced || p.Start >= v.End) && g is { } gap && gap <= pronounGap; })) { return true; }
            if (Referenced(v)) { return true; }
        }
        return false;

        bool Referenced(CodingLexicon.Match v)
        {
            for (var j = 0; j < doc.Count; j++)
            {
                // The current sentence reuses its computed objects, while other sentences are
                // matched afresh and their positions compared with v's through Gap.
                var hit = j == si ? objects : lx.Matches(lx.Objects, doc[j]).Concat(lx.Matches(lx.Screens, doc[j])).ToList();
                if (hit.Any(o => { var g = o.Gap(v); return g is { } gap && gap <= window; })) { return true; }
            }
            return false;
        }
    }

    /// "did you add the diagram?" is a question, not an instruction.
    private bool Inverted(CodingLexicon.Match v, string[] s) => Lexicon.VerbSecond && v.End < s.Length && CodingLexicon.InformalYou.TryGetValue(Lexicon.Code, out var set) && set.Contains(s[v.End]);

    /// <summary>
    /// Unspaced languages are never self-vetoed.
    /// </summary>
    private bool SelfVetoed(CodingLexicon.Match v, string[] s)
    {
        if (Lexicon.Unspaced) { return false; }
        var selfs = Lexicon.Matches(Lexicon.Selfs, s);
        if (selfs.Count == 0) { return false; }
        var asks = Lexicon.Matches(Lexicon.Asks, s);
        foreach (var m in selfs)
        {
            // In verb-second languages, a self word directly after the verb vetoes it.
            if (Lexicon.VerbSecond && m.Start == v.End) { return true; }
            // Otherwise a self word ending at most two tokens before the verb vetoes it unless an
            // ask phrase lies fully between them; for example, a self word ending at 3 vetoes a
            // verb starting at 3, 4 or 5.
            if (m.End <= v.Start && v.Start - m.End <= 2 && !asks.Any(a => a.Start >= m.End && a.End <= v.Start)) { return true; }
        }
        return false;
    }

    public override string ToString() => $"CodingRequestRule {{ Code = {Lexicon.Code} }}";
}
