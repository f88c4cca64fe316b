using System.Net;
using System.Text;
using Microsoft.Kiota.Abstractions.Authentication;
using Microsoft.Kiota.Http.HttpClientLibrary;
using ZalvaRa.Core.Api;
using ZalvaRa.Core.Api.Models;

namespace ZalvaRa.Core.Tests;

public sealed class ApiClientTests
{
    /// <summary>Answers every request with one status and body, and keeps the request it got.</summary>
    private sealed class Server(HttpStatusCode status, string json) : HttpMessageHandler
    {
        public HttpRequestMessage? Request { get; private set; }

        public string? Body { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            Body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
            return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        }
    }

    private static ZalvaRaApiClient Client(Server server)
        => new(new HttpClientRequestAdapter(new AnonymousAuthenticationProvider(), httpClient: new HttpClient(server))
        {
            BaseUrl = "https://api.test/api/v1",
        });

    [Fact]
    public async Task ActivationIsPostedAndItsTokensRead()
    {
        var server = new Server(HttpStatusCode.OK, """{"accessToken":"a1","tokenType":"Bearer"}""");

        var tokens = await Client(server).Client.Activate.PostAsync(new ActivationRequest { ActivationKey = "K7M2-P9QX" });

        Assert.Equal(HttpMethod.Post, server.Request!.Method);
        Assert.Equal("https://api.test/api/v1/client/activate", server.Request.RequestUri!.AbsoluteUri);
        Assert.Contains("\"activationKey\":\"K7M2-P9QX\"", server.Body, StringComparison.Ordinal);
        Assert.Equal("a1", tokens!.AccessToken);
    }

    [Fact]
    public async Task ServerProblemIsRaised()
    {
        var server = new Server(HttpStatusCode.Forbidden, """{"title":"revoked"}""");

        await Assert.ThrowsAsync<Problem>(() => Client(server).Client.Stats.PostAsync(new ClientStats()));
        Assert.Equal("https://api.test/api/v1/client/stats", server.Request!.RequestUri!.AbsoluteUri);
    }
}
