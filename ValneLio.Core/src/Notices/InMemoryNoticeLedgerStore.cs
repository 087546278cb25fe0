/*
 * Keeps one notice ledger in memory, starting from and falling back to an empty ledger when given
 * null.
 */
namespace ValneLio.Core.Notices;

public sealed class InMemoryNoticeLedgerStore : INoticeLedgerStore
{
    private NoticeLedger _ledger;

    public InMemoryNoticeLedgerStore(NoticeLedger? ledger = null) => _ledger = ledger ?? NoticeLedger.Empty;

    public NoticeLedger Load() => _ledger;

    public void Save(NoticeLedger ledger) => _ledger = ledger ?? NoticeLedger.Empty;
}
