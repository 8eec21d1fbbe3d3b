/*
 * Loads bank transactions together with their parameters, user bank account and bank, and
 * transaction request, and checks a payment verification result against a stored transaction.
 * CheckContradiction compares the card hash and the amount and returns a dictionary of error keys
 * to messages. An empty dictionary means neither check found a mismatch.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Sydavo.Contracts.BankTransactions;
using Sydavo.Domains.BankTransactions;
using Sydavo.Dtos.BankTransactions.Vandars;
using Sydavo.Infrastructures.Commons;
using Sydavo.Pakages.BaseServices;
using Sydavo.Pakages.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Sydavo.ApplicationSertvices.BankTransactions
{
    public class BankTransactionService : BaseService<BankTransaction, Guid, BankTransactionService>, IBankTransactionService
    {
        private readonly DbSet<Domains.BankTransactions.BankTransaction> _bankTransactions;

        #region Constructors
        public BankTransactionService(
            ApplicationDbContext dbContext,
            ILogger<BankTransactionService> logger)
            : base(dbContext, logger)
        {
            // The set is taken once from the context passed to the base class, so every query here
            // runs against that same context.
            _bankTransactions = _dbContext.Set<Domains.BankTransactions.BankTransaction>();
        }
        #endregion

        #region Main methods
        public override async Task<Domains.BankTransactions.BankTransaction> GetAsync(Expression<Func<Domains.BankTransactions.BankTransaction, bool>> predicate, CancellationToken cancellationToken)
        {
            // Only the first match is returned, or null if there is none. Card and bank data come
            // with it because CheckContradiction reads UserBankAccount.CardNumber.
            return await _bankTransactions
                 .Where(predicate)
                 .Include(c => c.Parameters)
                 .Include(c => c.UserBankAccount)
                    .ThenInclude(c => c.Bank)
                 .Include(c => c.TransactionRequest)
                 .FirstOrDefaultAsync();
        }

        public Dictionary<string, string> CheckContradiction(Domains.BankTransactions.BankTransaction bankTransaction, GetTransactionRequestDetailsResponseDto paymentVerify)
        {
            var errors = new Dictionary<string, string>();

            // The card check is skipped when CID is null. Otherwise CID is compared, ignoring
            // case, with the SHA-256 of the stored card number.
            if (paymentVerify.CID != null && paymentVerify.CID.ToLower() != bankTransaction.UserBankAccount.CardNumber.Value.ToSHA256().ToLower())
                errors.Add("Card-Contradiction", "مغایرت در شماره کارت...");

            var amountToVerify = (int)paymentVerify.Amount.Value;
            // The stored amount is multiplied by 10 before it is compared, so a stored 1000
            // becomes 10000.
            var amountToVerifyTomanes = (int)bankTransaction.Amount.Value.Value * 10;

            // The accepted range runs from the expected value up to the expected value plus one
            // twentieth of it, using integer division. With 10000 expected, 10000 to 10500 pass,
            // while 9999 or 10501 add an error.
            if (amountToVerify < amountToVerifyTomanes || amountToVerify > amountToVerifyTomanes + (amountToVerifyTomanes / 20))
                errors.Add("Amount-Contradiction", "مغایرت در مبلغ...");

            return errors;
        }
        #endregion

    }
}
