/*
 * Builds a test-server app whose only handler echoes RequestDatabaseMiddleware.DatabaseName, under
 * a temporary content root holding wwwroot/files/tenant1.txt. It checks the name chosen for
 * localhost, a listed tenant and an unknown host, then overlaps two requests for different hosts.
 */
using EvdeBex;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Xunit;

namespace Tests
{
    public class MiddlewareTests
    {
        [Fact]
        public async Task EachRequestGetsTheDatabaseOfItsHost()
        {
            string root = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(root, "wwwroot", "files"));
            File.WriteAllText(Path.Combine(root, "wwwroot", "files", "tenant1.txt"), "");
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = root });
            builder.WebHost.UseTestServer();
            await using var app = builder.Build();
            app.UseEvdeBex();
            var secondArrived = new TaskCompletionSource();
            app.Run(async context =>
            {
                if (context.Request.Path == "/wait")
                    await secondArrived.Task;
                else if (context.Request.Path == "/second")
                    secondArrived.SetResult();
                await context.Response.WriteAsync(RequestDatabaseMiddleware.DatabaseName);
            });
            await app.StartAsync();
            var client = app.GetTestClient();

            async Task<string> NameFor(string host, string path = "/")
            {
                var request = new HttpRequestMessage(HttpMethod.Get, path);
                request.Headers.Host = host;
                return await (await client.SendAsync(request)).Content.ReadAsStringAsync();
            }

            Assert.Equal("denemeDrabenia1", await NameFor("localhost"));
            Assert.Equal("tenant1", await NameFor("tenant1"));
            // A host with no matching file gets an empty name.
            Assert.Equal("", await NameFor("tenant2"));

            // This request blocks until /second arrives, so both requests are in flight at once.
            // It must still report localhost's database after tenant1's request has finished, not
            // the name set last.
            var first = NameFor("localhost", "/wait");
            Assert.Equal("tenant1", await NameFor("tenant1", "/second"));
            Assert.Equal("denemeDrabenia1", await first);
        }
    }
}
