/*
 * Tests UpdateChecker.CheckAsync against a one-shot HttpListener on loopback. A newer version must
 * come back as an UpdateInfo. A version that is not newer, malformed JSON or an unreachable
 * address must each give null.
 */
using System.Net;
using AirDX.Windows.Core.Radio;

namespace AirDX.Windows.Core.Tests;

public class UpdateCheckerTests
{
    // Serve um único corpo num HttpListener em 127.0.0.1 e devolve a URL.
    private static string Serve(string body, out HttpListener listener)
    {
        // Borrows a free port from a TcpListener on port 0 and releases it before HttpListener
        // binds to it.
        var (probe, port) = SpyServerClientTests.Listen();
        probe.Stop();
        var url = $"http://127.0.0.1:{port}/";
        var l = new HttpListener();
        l.Prefixes.Add(url);
        l.Start();
        listener = l;
        // Answers exactly one request, whatever its path, with the given body.
        _ = Task.Run(async () =>
        {
            var ctx = await l.GetContextAsync();
            var bytes = System.Text.Encoding.UTF8.GetBytes(body);
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        });
        return url + "version.json";
    }

    [Fact]
    public async Task NewerVersionGivesTheInfo()
    {
        var url = Serve("""{"version":"9.0.0","url":"https://example.org/dl","notes":"RDS melhor"}""", out var l);
        using (l)
        {
            var info = await UpdateChecker.CheckAsync(url);
            // The body's version, url and notes map directly onto the record.
            Assert.Equal(new UpdateInfo("9.0.0", "https://example.org/dl", "RDS melhor"), info);
        }
    }

    [Theory]
    [InlineData("""{"version":"0.1.0","url":"https://example.org/dl","notes":""}""")]
    [InlineData("""{"version":"0.0.5","url":"https://example.org/dl"}""")]
    [InlineData("""<html>not json</html>""")]
    public async Task SameOlderOrMalformedGiveNull(string body)
    {
        var url = Serve(body, out var l);
        using (l) Assert.Null(await UpdateChecker.CheckAsync(url));
    }

    [Fact]
    public async Task UnreachableGivesNull()
    {
        var url = Serve("", out var l);
        // Closing the listener before the request makes the address unreachable.
        l.Close();
        Assert.Null(await UpdateChecker.CheckAsync(url));
    }
}
