using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Drarazo.Core.Network;
using Gssoft.Gscad.ApplicationServices;
using Xunit;
using CadApp = Gssoft.Gscad.ApplicationServices.Core.Application;

namespace Drarazo.GstarCAD.Legacy.Tests
{
    /// <summary>The remote service's stand-in, started once in this process with test grants allowed.</summary>
    public sealed class ServiceFixture
    {
        public string BaseUrl { get; }

        public ServiceFixture()
        {
            // Port 0 lets the system choose a free port; the listener is stopped at once so the
            // service can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            MethodInfo main = Assembly.Load("DrarazoApi").EntryPoint;
            // The entry point gets the port and the test-grants flag; a background thread does not
            // keep the process alive after the tests.
            new Thread(() => main.Invoke(null, new object[] { new[] { port.ToString(), "--allow-test-grants" } })) { IsBackground = true }.Start();
            // Polls up to 100 times, 50 ms apart, about five seconds; the first connection that
            // succeeds returns, and if none does the constructor still returns and later requests
            // fail.
            for (int i = 0; i < 100; i++)
            {
                try { using (var c = new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(50); }
            }
        }
    }

    /// <summary>The account and settlement jobs through the core client against the service stand-in.</summary>
    public sealed class ServiceTests : IClassFixture<ServiceFixture>, IDisposable
    {
        readonly ServiceFixture _service;
        readonly TempDir _dir = new TempDir();
        readonly DrarazoApiClient _client;
        /// <summary>
        /// A random eight-digit suffix keeps each test's account apart on the shared service.
        /// </summary>
        readonly string _phone = "139" + new Random().Next(10000000, 99999999);

        public ServiceTests(ServiceFixture service)
        {
            _service = service;
            // Both variables are set before CreateApiClient so the new client uses this test's
            // folder and the fixture's address.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir.File("config"));
            Environment.SetEnvironmentVariable("DRARAZO_API_URL", service.BaseUrl);
            CadApp.DocumentManager.MdiActiveDocument = new Document(Cad.Open(_dir, "TEXT 0 0 0 2.5 Note"), "service.dwg");
            PluginCommands._apiClient = PluginCommands.CreateApiClient();
            _client = PluginCommands._apiClient;
            // Registration follows the code request and uses the fixed code 123456.
            _client.RequestSmsCodeAsync(_phone).GetAwaiter().GetResult();
            _client.PhoneRegisterAsync(new PhoneRegisterRequest { phone = _phone, sms_code = "123456", password = "pw-1", device_id = "dev" }).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            // Both variables are cleared rather than restored.
            Environment.SetEnvironmentVariable("DRARAZO_API_URL", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            _dir.Dispose();
        }

        /// <summary>What MSLOGIN does once the service accepts the password.</summary>
        void LogIn()
        {
            var login = _client.PhoneLoginAsync(new PhoneLoginRequest { phone = _phone, password = "pw-1", device_id = "dev" }).GetAwaiter().GetResult();
            // The token goes on the client for direct calls and into saved settings for the
            // commands run through JobTests.Run.
            _client.AuthToken = login.tokens.access_token;
            Assert.True(DrarazoAuth.SaveToken(login.tokens.access_token));
        }

        void Grant(int points)
        {
            using (var http = new HttpClient())
            {
                // The body is built by hand; the phone is digits only, so nothing needs escaping.
                var body = new StringContent("{\"phone\":\"" + _phone + "\",\"points\":" + points + "}", Encoding.UTF8, "application/json");
                Assert.True(http.PostAsync(_service.BaseUrl + "/test/grant-points", body).GetAwaiter().GetResult().IsSuccessStatusCode);
            }
        }

        /// <summary>
        /// A new list per call, so the quote and the job each get their own copy of the same two
        /// items.
        /// </summary>
        static List<ApiItemPayload> Items() => new List<ApiItemPayload>
        {
            new ApiItemPayload { item_id = "U1", text = "水泵房[[__SS_ab12_0__]]说明", layout_key = "Model", billing_unit_id = "bu1_a" },
            new ApiItemPayload { item_id = "U2", text = "阀门", layout_key = "Model", billing_unit_id = "bu1_b" },
        };

        JobResponseData CreateJob(string fingerprint)
        {
            // A quote for the same items is taken first and its id passed on to the job.
            var quote = _client.GetQuoteAsync(new QuoteRequestPayload { source_lang = "zh-CN", target_lang = "en", items = Items() }).GetAwaiter().GetResult();
            return _client.CreateJobAsync(new CreateJobRequestPayload { quote_id = quote.quote_id, drawing_fingerprint = fingerprint, target_lang = "en", items = Items() }).GetAwaiter().GetResult();
        }

        [Fact]
        public void Login_StoresTheToken_AndClaimRunsForThatAccount()
        {
            Assert.Contains("请先 MSLOGIN", JobTests.Run("MSCLAIM"));
            LogIn();
            // No points have been granted yet, so the balance is 0.
            Assert.Contains("账号余额 0 分", JobTests.Run("MSCLAIM"));
        }

        [Fact]
        public async Task UnpaidJob_IsRefused_ThenAcceptedOnceTheTestGivesPoints_AndCommitSettlesIt()
        {
            LogIn();
            // The first attempt throws a DrarazoApiException with status 402, since the new
            // account has no points.
            var refused = Assert.Throws<DrarazoApiException>(() => CreateJob("FP-1"));
            Assert.Equal(402, refused.StatusCode);

            Grant(10);
            JobResponseData job = CreateJob("FP-1");
            Assert.Equal("[en] 阀门", job.items[1].translated_text);
            var committed = await _client.CommitJobAsync(job.id, new CommitJobRequestPayload { applied_item_count = 2, applied_item_ids = new List<string> { "U1", "U2" }, drawing_fingerprint = "FP-1" });
            Assert.Equal("committed", committed.status);
            var wallet = await _client.GetWalletBalanceAsync();
            // After commit nothing stays frozen and the balance is the 10 granted minus the
            // committed points.
            Assert.Equal(0, wallet.frozen);
            Assert.Equal(10 - committed.committed_points, wallet.balance);
        }

        [Fact]
        public async Task Recover_ConfirmsAReceiptSavedButNeverConfirmed()
        {
            LogIn();
            Grant(10);
            JobResponseData job = CreateJob("FP-2");
            // A receipt is recorded locally but never sent, the state MSRECOVER looks for.
            _client.RecoveryManager.RecordCommitReceipt(job.id, Guid.NewGuid().ToString("D"), 1, "FP-2", new List<string> { "U1" });

            // MSRECOVER's prompt is answered with 1.
            string output = JobTests.Run("MSRECOVER", "1");
            Assert.Contains("已由服务端确认", output);
            // Once confirmed the receipt leaves the pending list, and the job on the service reads
            // committed.
            Assert.Empty(_client.RecoveryManager.GetPendingCommitReceipts());
            Assert.Equal("committed", (await _client.GetJobAsync(job.id)).status);
        }
    }
}
