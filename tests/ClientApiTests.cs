/*
 * Checks the message that ClientApi's errors carry for each refused status. A handler answers
 * every request with one fixed status and body, so no network is involved.
 */
using System.Net;

namespace ValroNo.Core.Tests;

public class ClientApiTests
{
    private sealed class Reply(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }

    /// <summary>
    /// Calls LocationsAsync and returns the message of whatever it throws; the test fails if
    /// nothing is thrown.
    /// </summary>
    private static async Task<string> Refusal(HttpStatusCode status, string body = "") =>
        (await Assert.ThrowsAnyAsync<Exception>(() => new ClientApi(new Reply(status, body)).LocationsAsync(default))).Message;

    [Fact]
    public async Task Refusals_carry_the_library_messages()
    {
        Assert.StartsWith("Your device access has expired", await Refusal(HttpStatusCode.Unauthorized));
        Assert.StartsWith("A session is already active", await Refusal(HttpStatusCode.Conflict, """{"detail":"busy"}"""));
        Assert.StartsWith("Access is paused after an authentication rejection",
            await Refusal(HttpStatusCode.Conflict, """{"detail":"admin_review_required"}"""));
        // An oversized error body keeps the status's own message.
        Assert.StartsWith("A session is already active", await Refusal(HttpStatusCode.Conflict, new string(' ', 5000)));
        Assert.StartsWith("The connection service is temporarily unavailable", await Refusal(HttpStatusCode.BadGateway));
        // A success status still fails once its body passes the size limit.
        Assert.Equal("The service response was too large.", await Refusal(HttpStatusCode.OK, new string(' ', 300001)));
    }
}
