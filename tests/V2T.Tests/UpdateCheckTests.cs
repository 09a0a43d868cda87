/*
 * Tests the update check against a local HTTP server. The Thunderstore address answers with an
 * error and the Nexus address answers with a version, so Fetch has to fall back to Nexus. It then
 * checks IsNewer on the version it got.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace V2T.Tests;

/// <summary>The update check's asking and judging, against a server on this machine.</summary>
public class UpdateCheckTests
{
    // Serves one answer per path until disposed: Thunderstore's fails, Nexus's lists a version.
    private static HttpListener Serve(out string root)
    {
        // Binding a TcpListener to port 0 gets a free port from the system, and stopping it
        // releases that port for the HttpListener.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        root = $"http://127.0.0.1:{port}/";
        var http = new HttpListener();
        http.Prefixes.Add(root);
        http.Start();
        // Each request gets one answer. A POST to /nexus receives a 200 with JSON that lists
        // v1.4.0, and any other path or method receives a 503 with an empty body.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var ctx = await http.GetContextAsync();
                bool nexus = ctx.Request.Url.AbsolutePath == "/nexus" && ctx.Request.HttpMethod == "POST";
                ctx.Response.StatusCode = nexus ? 200 : 503;
                var body = Encoding.UTF8.GetBytes(nexus ? "{\"data\":{\"legacyModsByDomain\":{\"nodes\":[{\"version\":\"v1.4.0\"}]}}}" : "");
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        return http;
    }

    [Fact]
    public async Task WhenThunderstoreFailsNexusAnswersAndANewerVersionIsSeen()
    {
        using var http = Serve(out string root);
        // The first argument is null, and the two URLs point Fetch at the local server in place of
        // the public services.
        var answer = await UpdateCheck.Fetch(null, root + "thunderstore", root + "nexus");
        Assert.Equal("Nexus", answer.Source);
        // The leading "v" still compares as version 1.4.0, which is above 1.0.0.
        Assert.True(UpdateCheck.IsNewer(answer.Version, "1.0.0"));
        // A version is not newer than itself.
        Assert.False(UpdateCheck.IsNewer(answer.Version, "v1.4.0"));
    }
}
