/*
 * Tests the core sign-in, project, scenario, model and access-gate services end to end, with each
 * call made against the platform that TestPlatform serves. Password sign-in through
 * QuanelinAuthService gives an AuthDto, and every later call builds a QuanelinApiClient or gate
 * service from that session. The SSO test captures the console to find the address the service
 * prints, opens that address as a browser would, and then waits for the sign-in task. Failing
 * cases check that the server's message or status code reaches the exception or result text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Quanelin.Core.Models;
using Quanelin.Core.Services;
using Xunit;

namespace DalvaLia.Tests
{
    public class CoreServiceTests
    {
        /// <summary>
        /// Blocks on the task so the synchronous tests and Assert.Throws can use it; GetResult
        /// rethrows the original exception, not an AggregateException, which is why the
        /// wrong-password check can expect HttpRequestException directly.
        /// </summary>
        private static AuthDto SignIn(string user, string password)
        {
            return new QuanelinAuthService(TestPlatform.LoginConfig(user)).AuthenticateAsync(user, password).GetAwaiter().GetResult();
        }

        private static List<string> ProjectIds(AuthDto auth, ProjectPortfolioScope scope, string typology, params string[] statuses)
        {
            var query = new ProjectQuery { Scope = scope, Typology = typology };
            // Statuses are set only when some are passed, so a call without them keeps the query's
            // default statuses; the first checks of the project-list test rely on this to leave
            // the archived project out.
            if (statuses.Length > 0) query.Statuses = statuses.ToList();
            return new QuanelinApiClient(auth).GetProjectsAsync(query, CancellationToken.None).GetAwaiter().GetResult().Select(p => p.Id).ToList();
        }

        [Fact]
        public void PasswordSignInGivesASession_AndAWrongPasswordFailsWithTheServersMessage()
        {
            AuthDto auth = SignIn("anna@company.example", "anna-pass-1");

            Assert.False(string.IsNullOrWhiteSpace(auth.IdToken));
            Assert.Equal("anna@company.example", auth.Email);
            Assert.Equal("user-anna", auth.GetUserId());
            Assert.Equal("http://tenant.app-dev.platform.example:" + TestPlatform.Platform.Port, auth.TenantInfo.BaseUrl);
            Assert.Equal("/p4d", auth.TenantInfo.AppPath);

            var error = Assert.Throws<HttpRequestException>(() => SignIn("anna@company.example", "wrong"));
            Assert.Contains("INVALID_PASSWORD", error.Message);
        }

        [Fact]
        public async Task SsoSignsInThroughTheBrowserCallback_AndAnUnknownUserIsRefused()
        {
            AuthDto auth = SsoAsBrowser("ben@company.example");
            Assert.Equal("ben@company.example", auth.Email);
            Assert.Equal("user-ben", auth.GetUserId());
            // Exactly one scenario of the project must be marked Baseline.
            Assert.Single(await new QuanelinApiClient(auth).GetScenariosAsync("prj-river"), s => s.Baseline);

            var error = Assert.Throws<InvalidOperationException>(() => SsoAsBrowser("nobody@company.example"));
            Assert.Contains("access_denied", error.Message);
        }

        /// <summary>Starts the SSO sign-in and opens the address it logs, as the user would.</summary>
        private static AuthDto SsoAsBrowser(string user)
        {
            // Console output is swapped for a thread-safe writer because the sign-in task may
            // write the address while this thread reads it; the finally block restores the
            // original writer even when an assertion fails, so later tests do not write into this
            // one.
            TextWriter original = Console.Out;
            var console = new TestPlatform.SynchronizedStringWriter();
            Console.SetOut(console);
            try
            {
                Task<AuthDto> signIn = new QuanelinSsoAuthService(TestPlatform.LoginConfig(user)).AuthenticateWithMicrosoftAsync(user);
                Match address = Match.Empty;
                // Polls up to 100 times at 50 ms, so the address has about five seconds to appear
                // before the assertion below fails.
                for (int i = 0; i < 100 && !address.Success; i++)
                {
                    Thread.Sleep(50);
                    address = Regex.Match(console.ToString(), @"Open this address to sign in: (\S+)");
                }
                Assert.True(address.Success, "the sign-in address was not logged");
                using (var browser = new HttpClient())
                {
                    // Fetching the logged address plays the user's browser, and the page it
                    // returns must contain "sign-in".
                    Assert.Contains("sign-in", browser.GetStringAsync(address.Groups[1].Value).GetAwaiter().GetResult());
                }
                // The result is awaited only after the browser step; for a refused user the
                // failure surfaces here as the InvalidOperationException that the SSO test
                // expects.
                return signIn.GetAwaiter().GetResult();
            }
            finally
            {
                Console.SetOut(original);
            }
        }

        [Fact]
        public void ProjectListFollowsScopeTypologyAndStatusFilters()
        {
            AuthDto auth = SignIn("anna@company.example", "anna-pass-1");

            // Default statuses leave the archived project out; newest first.
            Assert.Equal(new[] { "prj-harbour", "prj-elm" }, ProjectIds(auth, ProjectPortfolioScope.OwnedByMe, null));
            Assert.Equal(new[] { "prj-harbour" }, ProjectIds(auth, ProjectPortfolioScope.Private, null));
            Assert.Equal(new[] { "prj-depot", "prj-elm", "prj-river" }, ProjectIds(auth, ProjectPortfolioScope.SharedWithMe, null));
            // Another user's private project is never listed.
            Assert.Equal(new[] { "prj-elm", "prj-river" }, ProjectIds(auth, ProjectPortfolioScope.All, "Residential"));
            Assert.Equal(new[] { "prj-quarry" }, ProjectIds(auth, ProjectPortfolioScope.All, null, ProjectStatus.Archived));
        }

        [Fact]
        public async Task ProjectScenariosAndModelsAreFetched_AndAnUnknownModelFails()
        {
            var client = new QuanelinApiClient(SignIn("anna@company.example", "anna-pass-1"));

            List<Scenario> scenarios = await client.GetScenariosAsync("prj-river");
            Assert.Equal(new[] { "scn-river-base", "scn-river-alt" }, scenarios.Select(s => s.Id));
            Assert.Equal("site-river-01", scenarios[0].ModelId);

            JObject model = JObject.Parse(await client.GetModelRawJsonAsync("site-river-01"));
            Assert.NotEmpty(model);

            // ThrowsAsync is needed here because the model call is awaited rather than blocked on.
            var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.GetModelRawJsonAsync("no-such-model"));
            Assert.Contains("404", error.Message);
        }

        [Fact]
        public async Task BuildingAccessGateRefusesWithTheTenantsMessage_AndWhenItsRecordCannotBeRead()
        {
            AuthDto auth = SignIn("anna@company.example", "anna-pass-1");

            var refused = await new AccessBuildingConfigService().EvaluateAccessAsync(auth);
            Assert.False(refused.CanAccess);
            Assert.Equal("Access Building(s) is not part of your Quanelin licence. Please contact the Quanelin team.", refused.DisabledMessage);

            // Copies the real session's tenant, email and id but uses a token that was never
            // issued, so reading the tenant's record fails with 401 and the gate must still
            // refuse.
            var unknownSession = new AuthDto { TenantInfo = auth.TenantInfo, Email = auth.Email, IdToken = "not-issued", LocalId = auth.LocalId };
            var unreadable = await new AccessBuildingConfigService().EvaluateAccessAsync(unknownSession);
            Assert.False(unreadable.CanAccess);
            Assert.Contains("401", unreadable.Reason);
        }
    }
}
