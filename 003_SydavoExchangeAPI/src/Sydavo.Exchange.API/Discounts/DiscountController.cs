/*
 * Serves discount endpoints under api/v2/discounts that read, create, validate and soft-delete
 * discounts through IDiscountService, plus a lookup of the discount-related enum groups. The
 * class-level Authorize makes every action require an authenticated caller, and creating or
 * deleting also needs the Admin role. ToUserModel turns entities from the service into
 * GetDiscountDto, and ToEntity turns incoming CreateDiscountDto bodies into entities. A lookup by
 * id or code that finds nothing raises NotFoundException, except delete, which answers false.
 */
using Sydavo.Contracts.Discounts;
using Sydavo.Dtos.Commons;
using Sydavo.Dtos.Discounts;
using Sydavo.Exchange.API.Commons.Controllers;
using Sydavo.Mappers.Discounts;
using Sydavo.Pakages.ApiResponses;
using Sydavo.Pakages.Contracts;
using Sydavo.Pakages.Enums;
using Sydavo.Pakages.Enums.Extensions;
using Sydavo.Pakages.Exceptions;
using Sydavo.Pakages.UserInfos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Sydavo.Exchange.API.Discounts
{
    [Route("api/v2/discounts")]
    [ApiController]
    [Authorize]
    public class DiscountController : SydavoBaseController
    {
        /// <summary>
        /// Used by every action except GetDiscountTypes, which builds its result without touching
        /// stored discounts.
        /// </summary>
        private readonly IDiscountService _discountService;

        public DiscountController(IApplicationContextFactory applicationContextFactory,
           ILogger<DiscountController> logger, IDiscountService discountService)
           : base(applicationContextFactory, logger)
        {
            _discountService = discountService;
        }

        /// <summary>
        /// Returns four groups in a fixed order: model, usage type, urge and price type. Each group
        /// is tagged with its EnumGroups code and an English and a Persian title, so clients can
        /// fill discount forms without hard-coding the codes.
        /// </summary>
        [HttpGet("types")]
        public List<EnumGroupsDto> GetDiscountTypes()
        {
            var groups = new List<EnumGroupsDto>();

            // Data holds the items EnumHelper.GetAllItems returns for the passed enum member. Each
            // item is projected to its integer value plus the Persian and English names from the
            // enum extensions, and the same projection repeats in all four groups.
            groups.Add(new EnumGroupsDto
            {
                GroupCode = (int)EnumGroups.DiscountModel,
                EnglishGroupName = "Discount Model",
                PersianGroupName = "مدل تخفیف",
                Data = EnumHelper.GetAllItems(DiscountModelEnum.Financial).Select(x => new EnumResultsDto
                {
                    Code = (int)x,
                    PersianName = x.GetPersianName(),
                    EnglishName = x.GetEnglishName()
                }).ToList()
            });

            groups.Add(new EnumGroupsDto
            {
                GroupCode = (int)EnumGroups.DiscountUsageType,
                EnglishGroupName = "Discount Usage Type",
                PersianGroupName = "نوع استفاده",
                Data = EnumHelper.GetAllItems(DiscountUsageType.AllUsers).Select(x => new EnumResultsDto
                {
                    Code = (int)x,
                    PersianName = x.GetPersianName(),
                    EnglishName = x.GetEnglishName()
                }).ToList()
            });

            groups.Add(new EnumGroupsDto
            {
                GroupCode = (int)EnumGroups.DiscountUrge,
                EnglishGroupName = "Discount Urge",
                PersianGroupName = "مناسبت",
                Data = EnumHelper.GetAllItems(DiscountUrgeType.CashDiscount).Select(x => new EnumResultsDto
                {
                    Code = (int)x,
                    PersianName = x.GetPersianName(),
                    EnglishName = x.GetEnglishName()
                }).ToList()
            });

            groups.Add(new EnumGroupsDto
            {
                GroupCode = (int)EnumGroups.DiscountPriceType,
                EnglishGroupName = "Discount Price Type",
                PersianGroupName = "نوع تخفیف قیمتی",

                Data = EnumHelper.GetAllItems(DiscountPriceType.AllGood).Select(x => new EnumResultsDto
                {
                    Code = (int)x,
                    PersianName = x.GetPersianName(),
                    EnglishName = x.GetEnglishName()
                }).ToList()
            });
            return groups;
        }

        [HttpGet]
        public async Task<IEnumerable<GetDiscountDto>> GetAsync(CancellationToken cancellationToken)
        {
            // The service sorts ascending by DisplayOrder, so the response order follows that
            // field.
            var discounts = await _discountService.GetSortedListASCAsync(s => s.DisplayOrder, cancellationToken);

            return  discounts.ToUserModel();
        }

        [HttpGet("{id}")]
        public async Task<GetDiscountDto> GetAsync(Guid id, CancellationToken cancellationToken)
        {
            var discount = await _discountService.GetAsync(s => s.Id == id, cancellationToken);

            // A missing id becomes NotFoundException with a literal Persian message, whereas
            // ValidateAsync uses a ResponseMessageId for its not-found case.
            if (discount is null)
                throw new NotFoundException("تخفیف پیدا نشد...");

            return discount.ToUserModel();
        }

        /// <summary>
        /// Admin-only. The body is mapped straight to an entity and added, and the action returns
        /// no payload, so the caller gets no id back.
        /// </summary>
        [HttpPost]
        [Authorize(Roles = "Admin")]
        public async Task CreateAsync([FromBody] CreateDiscountDto discountModel, CancellationToken cancellationToken)
        {
            await _discountService.AddAsync(discountModel.ToEntity(), cancellationToken);
        }

        [HttpPost("validate/{code}")]
        public async Task<bool> ValidateAsync(string code, CancellationToken cancellationToken)
        {
            // The match is exact equality between the entity's Code and the raw route segment.
            var discount = await _discountService.GetAsync(c => c.Code == code, cancellationToken);

            if (discount is null)
                throw new NotFoundException(ResponseMessageId.DiscountCodeNotFound);

            // Any checks on the discount happen inside ValidateDiscountCode. This action returns
            // true whenever that call completes and has no path of its own that returns false.
            discount.ValidateDiscountCode();

            return true;
        }

        [HttpDelete("{id}")]
        [Authorize(Roles = "Admin")]
        public async Task<bool?> DeleteAsync(Guid id, CancellationToken cancellationToken)
        {
            var discount = await _discountService.GetAsync(d => d.Id == id, cancellationToken);

            // An unknown id yields false rather than an exception. Null is never returned despite
            // the nullable bool.
            if (discount == null)
                return false;

            // SoftDeleteAsync takes the fetched entity, so the lookup above must come first, and
            // true follows once the call completes.
            await _discountService.SoftDeleteAsync(discount, cancellationToken);

            return true;
        }
    }
}
