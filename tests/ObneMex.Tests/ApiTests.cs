/*
 * Tests HubApi against a FakeServer handler that answers by request path and records what was
 * sent, so each test checks both the parsed reply and the outgoing request. The products test
 * signs in through HubSession first, so the bearer sent must come from the login reply. The
 * download tests cover the two-step flow: a link request carrying an optional build, then a file
 * stream written to disk with progress reports. They also check which download URLs are refused
 * before any request is sent.
 */
using System.Net;
using System.Net.Http;
using static ObneMex.Tests.FakeServer;

namespace ObneMex.Tests;

/// <summary>The products, catalog, trial and download calls of HubApi against a test handler.</summary>
public class ApiTests
{
    /// <summary>
    /// The product has no trialDays field, so the 2 expected below must come from HubProduct's
    /// default.
    /// </summary>
    const string Products = """
        {"products":[{"id":"rebar-suite","name":"VELTERIO Rebar Suite","kind":"Revit add-in","revitVersions":["2027"],
          "licenses":[{"id":"l1","key":"K-1","plan":"PERSONAL","interval":"MONTHLY","seats":1,"status":"ACTIVE",
            "currentPeriodEnd":"2027-01-13T00:00:00Z","role":"OWNER","usable":true,"hasSubscription":false,
            "devices":[{"id":"d1","name":"DESK-1","os":"Windows 11"}],"daysLeft":31,
            "price":{"currency":"USD","amount":129900},"prepaid":true}],
          "canInstall":true,"installMessage":null,
          "latest":{"version":"1.4","build":14,"notes":"Faster","size":null,"sha256":null,"required":true,"publishedAt":"2026-12-01T00:00:00Z"},
          "trialAvailable":false}],
         "links":{"account":"https://velterio.example/account","pricing":"https://velterio.example/pricing"}}
        """;

    [Fact]
    public async Task ProductsArriveWithLicencesLinksAndTheSessionsBearer()
    {
        // Login answers with product token t1 and hub token h1, valid for 15 minutes; every other
        // path gets the products JSON.
        var server = new FakeServer((request, _) => request.RequestUri!.AbsolutePath == "/api/hub/login"
            ? Json(Login("t1", "h1", DateTimeOffset.UtcNow.AddMinutes(15))) : Json(Products));
        var api = new HubApi("https://api.example", server);
        var session = new HubSession(api, TempStore());
        await session.SignInAsync("ana@site.example", "pw");

        var reply = await api.ProductsAsync(await session.TokenAsync());

        // The last recorded request is the products call, and it carries t1 from the login reply
        // rather than the hub token h1.
        Assert.Equal("Bearer t1", server.Sent[^1].Request.Headers.Authorization!.ToString());
        var product = Assert.Single(reply.Products);
        var licence = Assert.Single(product.Licenses);
        // Tuples compare three values in one assertion. The amount stays 129900 as sent.
        Assert.Equal((new Price("USD", 129900), true, 2), (licence.Price, licence.Prepaid, product.TrialDays));
        Assert.Equal("Windows 11", Assert.Single(licence.Devices).Os);
        // A null size in the JSON must stay null rather than become 0.
        Assert.Equal((14, true, (long?)null), (product.Latest!.Build, product.Latest.Required, product.Latest.Size));
        Assert.Equal("https://velterio.example/pricing", reply.Links.Pricing);
    }

    [Fact]
    public async Task TheCatalogListsThePublicProducts()
    {
        var server = new FakeServer((_, _) => Json("""{"products":[{"id":"site-desk","name":"VELTERIO Site Desk","kind":"Revit add-in","revitVersions":["2026","2027"]}]}"""));
        // The base URL ends in a slash, and the check on the catalog URL expects exactly one slash
        // before "api/catalog".
        var product = Assert.Single((await new HubApi("https://api.example/", server).CatalogAsync()).Products);

        Assert.Equal(("site-desk", "VELTERIO Site Desk"), (product.Id, product.Name));
        Assert.Equal(["2026", "2027"], product.RevitVersions);
        Assert.Equal("https://api.example/api/catalog", server.Sent[0].Request.RequestUri!.ToString());
        // The catalog is public, so no Authorization header is sent.
        Assert.Null(server.Sent[0].Request.Headers.Authorization);
    }

    [Fact]
    public async Task ATrialIsStartedWithTheBearer()
    {
        var server = new FakeServer((_, _) => Json("{}"));
        await new HubApi("https://api.example", server).StartTrialAsync("t1");

        // Parameter is the token after the "Bearer" scheme.
        Assert.Equal((HttpMethod.Post, "/api/account/trial", "t1"), (server.Sent[0].Request.Method,
            server.Sent[0].Request.RequestUri!.AbsolutePath, server.Sent[0].Request.Headers.Authorization!.Parameter));
    }

    [Fact]
    public async Task ABuildIsAskedForThenStreamedToDiskWithProgress()
    {
        // 200,000 zero bytes, enough for progress to be reported more than once.
        byte[] package = new byte[200_000];
        var server = new FakeServer((request, _) => request.RequestUri!.AbsolutePath == "/api/hub/download"
            ? Json("""{"url":"https://files.example/b14.zip","sha256":"abc","build":14}""")
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(package) });
        var api = new HubApi("https://api.example", server);

        var link = await api.DownloadLinkAsync("t1", 14);
        // A second link request with no build: its body is compared with the first one's below.
        await api.DownloadLinkAsync("t1", null);
        var seen = new List<double>();
        string file = Path.Combine(Path.GetTempPath(), "obnemex-tests", Guid.NewGuid().ToString("N"), "b14.zip");
        await api.DownloadFileAsync(link.Url, file, new SyncProgress<double>(seen));

        // A build is sent as {"build":14}, and a null build gives an empty object.
        Assert.Equal(("""{"build":14}""", "{}"), (server.Sent[0].Body, server.Sent[1].Body));
        Assert.Equal(200_000, new FileInfo(file).Length);
        // The final report is exactly 1; an earlier one below 1 shows progress was reported during
        // the download, not only at its end.
        Assert.Equal(1, seen[^1]);
        Assert.True(seen.Count > 1 && seen[0] < 1);
    }

    [Fact]
    public async Task ADownloadLinkMustBeHttpsOrLoopbackAndAFailedDownloadSaysSo()
    {
        var server = new FakeServer((_, _) => new HttpResponseMessage(HttpStatusCode.NotFound));
        var api = new HubApi("https://api.example", server);
        string file = Path.Combine(Path.GetTempPath(), "obnemex-tests", Guid.NewGuid().ToString("N"), "b.zip");

        // A plain-http link to a non-loopback host is refused as BAD_LINK, and nothing is sent.
        Assert.Equal("BAD_LINK", (await Assert.ThrowsAsync<HubException>(() =>
            api.DownloadFileAsync("http://files.example/b.zip", file, null))).Code);
        Assert.Empty(server.Sent);
        var failed = await Assert.ThrowsAsync<HubException>(() => api.DownloadFileAsync("http://127.0.0.1:9/b.zip", file, null));
        Assert.Equal(("DOWNLOAD_FAILED", 404), (failed.Code, failed.Status));
    }
}
