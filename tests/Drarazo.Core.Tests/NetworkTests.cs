/*
 * Tests for the Drarazo API client against a real HTTP listener on the loopback address, plus one
 * test of the offline enterprise grant check. LoopbackServer finds a free port, serves requests
 * one at a time on a background task, records the method and path, Authorization header and
 * Idempotency-Key header of each request, and answers with the status and body its reply function
 * picks. The client tests pair each server with a LocalTaskRecoveryManager journal file under a
 * TempDir. They check success unwrapping, error mapping, and that a job is journalled before its
 * request is sent. The grant test expects a refusal with a given message part.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Drarazo.Core.Network;
using Xunit;

namespace Drarazo.Core.Tests
{
    /// <summary>A one-request-at-a-time HTTP server on 127.0.0.1 that records what it received.</summary>
    internal sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<HttpListenerRequest, Tuple<int, string>> _reply;
        public string Url { get; }
        public List<string> Paths { get; } = new List<string>();
        public List<string> Authorizations { get; } = new List<string>();
        public List<string> IdempotencyKeys { get; } = new List<string>();

        public LoopbackServer(Func<HttpListenerRequest, Tuple<int, string>> reply)
        {
            _reply = reply;
            // Binding to port 0 lets the OS pick a free port; the probe is stopped again so that
            // HttpListener can claim that port for its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            // HttpListener requires each prefix to end with "/", which this URL does; the tests
            // pass it to the client with or without an extra slash.
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Serve runs without being awaited, so the constructor returns as soon as the listener
            // is started and requests are handled on a pool thread.
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync fails once Dispose has stopped the listener, and returning here
                // ends the serve loop instead of letting the error escape.
                try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
                catch { return; }
                // The three lists are appended together under one lock, so index i in each list
                // refers to the same request.
                lock (Paths)
                {
                    Paths.Add(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath);
                    // The header indexer gives null for a header that was not sent, so a null
                    // entry records its absence.
                    Authorizations.Add(ctx.Request.Headers["Authorization"]);
                    IdempotencyKeys.Add(ctx.Request.Headers["Idempotency-Key"]);
                }
                // The reply function sees the request and picks the status code (Item1) and the
                // body (Item2).
                var answer = _reply(ctx.Request);
                byte[] body = Encoding.UTF8.GetBytes(answer.Item2);
                ctx.Response.StatusCode = answer.Item1;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                // The length is set before the body is written, so the response is sent with a
                // fixed Content-Length rather than chunked.
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        /// <summary>
        /// Errors from stopping or closing are swallowed, so disposal at the end of a using block
        /// cannot throw and hide a test failure.
        /// </summary>
        public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch { } }
    }

    public class ApiClientTests
    {
        /// <summary>
        /// The request leaves idempotency_key unset; the error test shows that the client then
        /// makes up a key, journals it and sends it in the header.
        /// </summary>
        private static CreateJobRequestPayload JobRequest() => new CreateJobRequestPayload
        {
            quote_id = "Q1",
            drawing_fingerprint = "FP1",
            items = new List<ApiItemPayload> { new ApiItemPayload { item_id = "U1", text = "Pump", layout_key = "Model", billing_unit_id = "bu1_x" } },
        };

        [Fact]
        public async Task SuccessEnvelope_IsUnwrapped_FromTheAddressInDrarazoApiUrl()
        {
            // The variable is process-wide, so its old value is saved here and put back in the
            // finally block, keeping other tests unaffected.
            string saved = Environment.GetEnvironmentVariable("DRARAZO_API_URL");
            using (var dir = new TempDir())
            using (var server = new LoopbackServer(_ => Tuple.Create(200, "{\"success\":true,\"data\":{\"account_id\":\"A1\",\"balance\":120,\"frozen\":20,\"available\":100}}")))
            {
                try
                {
                    Environment.SetEnvironmentVariable("DRARAZO_API_URL", server.Url); // trailing slash is trimmed
                    // The first argument is null, so the client takes its base address from
                    // DRARAZO_API_URL.
                    var client = new DrarazoApiClient(null, "tok", null, new LocalTaskRecoveryManager(dir.File("r.json")));
                    var wallet = await client.GetWalletBalanceAsync();

                    // The data object inside the success envelope becomes the wallet: balance 120
                    // and available 100 are read from it.
                    Assert.Equal(120, wallet.balance);
                    Assert.Equal(100, wallet.available);
                    // The server URL ends with "/", yet the recorded path has no doubled slash.
                    Assert.Equal(new[] { "GET /v1/wallet" }, server.Paths);
                    Assert.Equal("Bearer tok", server.Authorizations[0]);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("DRARAZO_API_URL", saved);
                }
            }
        }

        /// <summary>
        /// The rows show that the envelope decides, not the HTTP status: success false fails even
        /// with status 200, and a non-JSON body fails with INVALID_JSON while the 502 status is
        /// kept.
        /// </summary>
        [Theory]
        [InlineData(402, "{\"success\":false,\"error\":{\"code\":\"INSUFFICIENT_POINTS\",\"message\":\"积分不足\"}}", "INSUFFICIENT_POINTS")]
        [InlineData(200, "{\"success\":false,\"error\":{\"code\":\"QUOTE_EXPIRED\",\"message\":\"报价已过期\"}}", "QUOTE_EXPIRED")]
        [InlineData(502, "<html>Bad Gateway</html>", "INVALID_JSON")]
        public async Task ErrorReply_BecomesDrarazoApiException_AfterThePendingJobWasJournaled(int status, string body, string expectedCode)
        {
            using (var dir = new TempDir())
            using (var server = new LoopbackServer(_ => Tuple.Create(status, body)))
            {
                var journal = new LocalTaskRecoveryManager(dir.File("r.json"));
                var client = new DrarazoApiClient(server.Url, "tok", null, journal);

                // The client throws DrarazoApiException for each row, carrying both the error code
                // and the HTTP status.
                var ex = await Assert.ThrowsAsync<DrarazoApiException>(() => client.CreateJobAsync(JobRequest()));

                Assert.Equal(expectedCode, ex.ErrorCode);
                Assert.Equal(status, ex.StatusCode);
                Assert.Equal(new[] { "POST /v1/translation-jobs" }, server.Paths);
                // The request carried the key of the journal entry saved before it was sent.
                var pending = Assert.Single(journal.LoadAll());
                Assert.Equal(server.IdempotencyKeys[0], pending.IdempotencyKey);
                Assert.Equal("Q1", pending.QuoteId);
                Assert.Equal("pending", pending.Status);
            }
        }

        [Fact]
        public async Task TranslatedJob_IsReturnedAndBoundToItsJournalEntry()
        {
            using (var dir = new TempDir())
            using (var server = new LoopbackServer(_ => Tuple.Create(200,
                "{\"success\":true,\"data\":{\"id\":\"JOB1\",\"status\":\"translated\",\"reserved_points\":1,\"items\":[{\"item_id\":\"U1\",\"translated_text\":\"泵\"}]}}")))
            {
                var journal = new LocalTaskRecoveryManager(dir.File("r.json"));
                // A base address ending in two slashes still reaches the server.
                var client = new DrarazoApiClient(server.Url + "/", "tok", null, journal);
                var request = JobRequest();
                // With the key given explicitly, the same value must appear in the request header
                // and as the journal key.
                request.idempotency_key = "K1";

                var job = await client.CreateJobAsync(request);

                Assert.Equal("泵", Assert.Single(job.items).translated_text);
                Assert.Equal("K1", server.IdempotencyKeys[0]);
                // After a successful reply, the journal entry found by the key holds the server's
                // job id and status.
                var record = journal.Find("K1");
                Assert.Equal("JOB1", record.JobId);
                Assert.Equal("translated", record.Status);
            }
        }

        [Fact]
        public async Task UnreadableJournal_StopsAJobBeforeAnythingIsSent()
        {
            using (var dir = new TempDir())
            using (var server = new LoopbackServer(_ => Tuple.Create(200, "{\"success\":true,\"data\":{}}")))
            {
                string path = dir.File("r.json");
                // A journal file that is not JSON makes the client refuse the job with
                // LOCAL_RECOVERY_CREDENTIAL_SCRUB_FAILED, and the empty Paths list proves no
                // request was made.
                File.WriteAllText(path, "not json");
                var client = new DrarazoApiClient(server.Url, "tok", null, new LocalTaskRecoveryManager(path));

                var ex = await Assert.ThrowsAsync<DrarazoApiException>(() => client.CreateJobAsync(JobRequest()));
                Assert.Equal("LOCAL_RECOVERY_CREDENTIAL_SCRUB_FAILED", ex.ErrorCode);
                Assert.Empty(server.Paths);
            }
        }
    }

    public class EnterpriseOfflineTests
    {
        /// <summary>No key is created here: the grants are not signed by the vendor's key and must be refused.</summary>
        [Theory]
        [InlineData("someone-else", "签发方不受信任")]
        [InlineData(EnterpriseOffline.KeyId, "签名无效")]
        public void GrantNotSignedByTheVendorKey_IsRefused(string keyId, string expectedMessagePart)
        {
            // The payload names device "M", which is the device string passed to Verify below, so
            // the refusal has to come from the key id or the signature.
            string payload = "{\"schema\":2,\"device_id\":\"M\",\"mode\":\"offline\",\"issued_at\":1,\"offline_until\":4102444800000,\"expires_at\":4102444800000,\"permissions\":{\"allow_model\":true}}";
            var grant = new EnterpriseGrant
            {
                key_id = keyId,
                payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)),
                signature = Convert.ToBase64String(new byte[384]),
            };
            // Refusal comes as InvalidOperationException: an unknown key id gives the
            // untrusted-issuer message, while the vendor's key id with a bad signature gives the
            // invalid-signature message.
            var ex = Assert.Throws<InvalidOperationException>(() => EnterpriseOffline.Verify(grant, "M", "2024", 0));
            Assert.Contains(expectedMessagePart, ex.Message);
        }
    }
}
