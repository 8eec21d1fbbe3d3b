/*
 * Checks sign-in and authentication against the running test host. A seeded user's token reads the
 * fiat wallet, and anonymous clients reach health and Swagger but get 401 from the wallet. A wrong
 * password gets a 400 with no access token in the body.
 */
using System.Net;
using Sydavo.Tests.Commons;

namespace Sydavo.Tests.Api;

[Collection(SydavoCollection.Name)]
public class SignInTests
{
    private readonly SydavoFactory _factory;

    public SignInTests(SydavoFactory factory) => _factory = factory;

    [Fact]
    public async Task A_seeded_user_signs_in_and_reads_his_fiat_wallet()
    {
        var client = await _factory.SignInAsync();

        var response = await client.GetAsync("/api/v2/wallets/fiats");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("تومان", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task The_started_program_answers_health_and_swagger()
    {
        var client = _factory.Anonymous();

        // The whole health response body is compared, not just the status code.
        Assert.Equal("Healthy", await client.GetStringAsync("/health"));
        // Finding a known route in the served Swagger document shows that the controllers were
        // discovered when the host started.
        Assert.Contains("/api/v2/requests/buy/step1", await client.GetStringAsync("/swagger/v2/swagger.json"));
    }

    [Fact]
    public async Task Without_a_token_the_api_answers_401()
    {
        var response = await _factory.Anonymous().GetAsync("/api/v2/wallets/fiats");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task A_wrong_password_gets_no_token()
    {
        // The seeded confirmed user is sent with a wrong password, so the request fails on the
        // credentials and not on an unknown user.
        var response = await SydavoFactory.RequestTokenAsync(_factory.Anonymous(), SydavoFactory.ConfirmedUser, "Wrong@1234");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.DoesNotContain("access_token", await response.Content.ReadAsStringAsync());
    }
}
