/*
 * Builds a BuyTransactionRequestService from an ApplicationDbContext and a typed logger, and hands
 * both to the generic BaseService for BuyTransactionRequest entities with Guid keys.
 */
using Sydavo.Contracts.TransactionRequests.Dealings;
using Sydavo.Domains.TransactionRequests;
using Sydavo.Domains.TransactionRequests.Dealings;
using Sydavo.Dtos;
using Sydavo.ExternalServices;
using Sydavo.Infrastructures.Commons;
using Sydavo.Mappers;
using Sydavo.Pakages.BaseServices;
using Sydavo.Pakages.Extensions;
using Microsoft.Extensions.Logging;
using System;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Sydavo.Domains.Cryptocurrencies;

namespace Sydavo.ApplicationSertvices.TransactionRequests.Dealings
{
    public partial class BuyTransactionRequestService : BaseService<BuyTransactionRequest, Guid, BuyTransactionRequestService>, IBuyTransactionRequestService
    {
        /// <summary>
        /// Adds no logic of its own: the context and logger pass unchanged to the base constructor,
        /// so the caller or dependency injection must supply both.
        /// </summary>
        public BuyTransactionRequestService(ApplicationDbContext dbContext, ILogger<BuyTransactionRequestService> logger)
            : base(dbContext, logger)
        {
        }
    }
}
