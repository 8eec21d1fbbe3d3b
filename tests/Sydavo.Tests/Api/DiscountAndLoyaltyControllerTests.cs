/*
 * Exercises the discount and loyalty endpoints over HTTP, using clients signed in through the
 * shared factory. In the first test an admin creates two discounts, one of them already expired.
 * An ordinary user then lists, fetches and validates them, and is refused when creating or
 * deleting. The second test reads the signed-in user's loyalty record and the option for one
 * payment method, and compares them with seeded values.
 */
using System.Net;
using System.Net.Http.Json;
using Sydavo.Tests.Commons;

namespace Sydavo.Tests.Api;

/// <summary>
/// Every class in this collection shares one SydavoFactory, so xUnit runs them one after another.
/// Records they create stay in the same backing store for later tests.
/// </summary>
[Collection(SydavoCollection.Name)]
public class DiscountAndLoyaltyControllerTests
{
    private const string Discounts = "/api/v2/discounts";
    private readonly SydavoFactory _factory;

    public DiscountAndLoyaltyControllerTests(SydavoFactory factory) => _factory = factory;

    [Fact]
    public async Task Discounts_are_typed_listed_and_validated_and_only_an_admin_creates_and_deletes_them()
    {
        var client = await _factory.SignInAsync();
        var admin = await _factory.SignInAsync(SydavoFactory.AdminUser);
        // Unique codes let the listing lookups use Single even after earlier runs. Each code is a
        // fixed prefix plus the first six hex digits of a new Guid, e.g. "OFF" + "3fa9c1".
        var code = "OFF" + Guid.NewGuid().ToString("N")[..6];
        var expired = "OLD" + Guid.NewGuid().ToString("N")[..6];

        var types = await client.GetAsync(Discounts + "/types").JsonAsync();
        // Posted by the non-admin client, so a Forbidden status is expected before anything is
        // created.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync(Discounts, new { title = "نوروز", code, value = 10 })).StatusCode);
        await admin.PostAsJsonAsync(Discounts, new { title = "نوروز", code, model = 1, value = 10, maxUsageCount = 5, displayOrder = 2 }).JsonAsync();
        // This discount expired a day ago and has the lower displayOrder (1 against 2), which the
        // ordering assertion below depends on.
        await admin.PostAsJsonAsync(Discounts, new { title = "پارسال", code = expired, value = 5000, displayOrder = 1, expireDateTime = DateTime.Now.AddDays(-1) }).JsonAsync();
        var listed = (await client.GetAsync(Discounts).JsonAsync()).EnumerateArray().ToList();
        // Single throws if the fresh code is missing from the listing or appears twice, so this
        // step also checks that the created discount is listed once.
        var id = listed.Single(c => c.GetProperty("code").GetString() == code).Id();

        Assert.Equal(4, types.GetArrayLength());
        // The expired discount sorts before the live one, so the listing follows displayOrder and
        // does not hide expired codes.
        Assert.True(listed.FindIndex(c => c.GetProperty("code").GetString() == expired) < listed.FindIndex(c => c.Id() == id));
        Assert.Equal(code, (await client.GetAsync($"{Discounts}/{id}").JsonAsync()).GetProperty("code").GetString());
        Assert.True((await client.PostAsync($"{Discounts}/validate/{code}", null).JsonAsync()).GetBoolean());
        // An expired code fails validation with BadRequest, while an unknown code further down
        // gets NotFound. The two statuses and message fragments keep the cases apart.
        Assert.Contains("منقضی", await client.PostAsync($"{Discounts}/validate/{expired}", null).FailsAsync(HttpStatusCode.BadRequest));
        Assert.Contains("کد تخفیف", await client.PostAsync($"{Discounts}/validate/NO-SUCH-CODE", null).FailsAsync(HttpStatusCode.NotFound));

        Assert.Equal(HttpStatusCode.Forbidden, (await client.DeleteAsync($"{Discounts}/{id}")).StatusCode);
        Assert.True((await admin.DeleteAsync($"{Discounts}/{id}").JsonAsync()).GetBoolean());
        // Once deleted by the admin, the code no longer appears anywhere in the raw listing body.
        Assert.DoesNotContain(code, await client.GetStringAsync(Discounts));
        await client.GetAsync($"{Discounts}/{Guid.NewGuid()}").FailsAsync(HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task The_loyalty_and_its_payment_method_options_are_the_users_own()
    {
        var client = await _factory.SignInAsync();

        var loyalty = await client.GetAsync("/api/v2/loyalties").JsonAsync();
        var option = await client.GetAsync("/api/v2/loyalties/payment-method/Online").JsonAsync();

        Assert.Equal("سارا احمدی", loyalty.GetProperty("fullName").GetString());
        Assert.Equal(0.25m, option.GetProperty("feePercent").GetDecimal());
        Assert.Equal("درگاه پرداخت", option.GetProperty("name").GetString());
    }
}
