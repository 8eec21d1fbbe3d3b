/*
 * Extends the generic IBaseService for BankTransaction entities keyed by Guid, adding one
 * synchronous check of a stored transaction against a fetched details response.
 */
using Sydavo.Domains.BankTransactions;
using Sydavo.Dtos.BankTransactions.Vandars;
using Sydavo.Pakages.Contracts;
using System;
using System.Collections.Generic;

namespace Sydavo.Contracts.BankTransactions
{
    public interface IBankTransactionService : IBaseService<BankTransaction, Guid>
    {
        Dictionary<string, string> CheckContradiction(BankTransaction bankTransaction, GetTransactionRequestDetailsResponseDto paymentVerify);
    }
}
