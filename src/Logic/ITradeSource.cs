/*
 * Lists accounts and, per account, gives historical fills in a time range and live fills.
 */
using System;
using System.Collections.Generic;

namespace FendaZo.Logic;

public interface ITradeSource
{
    IReadOnlyList<AccountRef> Accounts();
    IReadOnlyList<FillItem> History(AccountRef account, DateTime fromUtc, DateTime toUtc);
    IReadOnlyList<FillItem> Live(AccountRef account);
}
