namespace ValneLio.Core.Notices;

/// <summary>
/// A notice as reported now, with the key the ledger tracks it by and whether
/// the ledger forgets it as soon as it stops being reported.
/// </summary>
public sealed record NoticeCandidate(string Key, bool ForgetWhenGone, Notice Notice);
