using Microsoft.AspNetCore.Builder;
using Obbevan.eApp.Security;
using Obbevan.eApp.Services.Rest;
using Xunit;

// The services read the server's address from BaseService's statics, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obbevan.eApp.Tests
{
    /// <summary>
    /// Starts the server stand-in in-process on a free loopback port over a fresh copy of its seed
    /// data and points BaseService at it.
    /// </summary>
    public sealed class ServerFixture : IAsyncLifetime
    {
        private WebApplication server;
        private volatile TaskCompletionSource held;
        private string heldPath;
        private volatile string failedPath;

        public string Url { get; private set; }

        public async Task InitializeAsync()
        {
            server = Obbevan.eApp.Server.Program.Create("--urls", "http://127.0.0.1:0");
            server.Use(async (context, next) =>
            {
                var gate = held;
                if (gate != null && context.Request.Path.Value.Contains(heldPath))
                {
                    await gate.Task;
                }

                var failed = failedPath;
                if (failed != null && context.Request.Path.Value.Contains(failed))
                {
                    context.Response.StatusCode = 500;
                    return;
                }

                await next();
            });
            await server.StartAsync();
            Url = server.Urls.First();
            BaseService.HOST = Url + BaseService.DIR;
            BaseService.HEAD2 = "http://";
            BaseService.CORE = new Uri(Url).Authority;
            BaseService.MEDIA = Url;
        }

        /// <summary>
        /// Holds the requests whose path contains pathPart until Release, so that a test can read
        /// the device while the app waits on the server.
        /// </summary>
        public void Hold(string pathPart)
        {
            heldPath = pathPart;
            held = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// Answers the requests whose path contains pathPart with a server error until Release.
        /// </summary>
        public void Fail(string pathPart)
        {
            failedPath = pathPart;
        }

        public void Release()
        {
            failedPath = null;
            var gate = held;
            held = null;
            gate?.TrySetResult();
        }

        public async Task DisposeAsync()
        {
            Release();
            await server.DisposeAsync();
        }

        /// <summary>
        /// A principal signed in through RestAuthenticationService.
        /// </summary>
        public async Task<Principal> SignInAsync(string userName = "jdoe", string password = "Secret1")
        {
            var principal = new TestPrincipal();
            Assert.True(await new RestAuthenticationService(principal).AuthenticateAsync(userName, password, CancellationToken.None));
            return principal;
        }
    }

    public class TestPrincipal : Principal
    {
        public override void DeleteCurrentIdentity()
        {
        }

        public override void SaveCurrentIdentity()
        {
        }
    }
}
