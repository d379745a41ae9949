/*
 * Tests NetworkUtility error codes and the message-integrity header against a LoopbackServer. Call
 * turns the callback API into a blocking call that returns the response map and the error. The
 * integrity tests configure MessageIntegrityManager, which stays set between calls, and Dispose
 * removes that setting so the next test sends plain requests.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using SDKCommons.Exceptions;
using SDKCommons.Network;
using Xunit;

namespace Sdk.Tests.Commons
{
    public class NetworkUtilityTests : IDisposable
    {
        public void Dispose()
        {
            MessageIntegrityManager.RemoveIntegrityCheck();
        }

        private static (Dictionary<string, object> map, NetworkException error) Call(Action<NetworkCallback.OnNetworkResponseReceived> send)
        {
            // RunContinuationsAsynchronously keeps the test's continuation off the thread that
            // calls back, and TrySetResult ignores any second call.
            var done = new TaskCompletionSource<(object, NetworkException)>(TaskCreationOptions.RunContinuationsAsynchronously);
            send((o, e) => done.TrySetResult((o, e)));
            // The 30 s limit turns a callback that never comes into a failed test instead of a
            // hang.
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(30)), "the callback was not called");
            // A failed call can give a null map; the cast keeps that null.
            return ((Dictionary<string, object>)done.Task.Result.Item1, done.Task.Result.Item2);
        }

        private static string Sha256(byte[] data)
        {
            // Convert.ToHexString gives uppercase hex, so the server expects the client's checksum
            // in the same uppercase form.
            return Convert.ToHexString(SHA256.HashData(data));
        }

        private static string Sha256(string text)
        {
            return Sha256(Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void HttpErrorKeepsResponseAndTransportFailuresGiveTheirCodes()
        {
            using var server = new LoopbackServer((req, resp) =>
            {
                resp.StatusCode = 404;
                return Encoding.UTF8.GetBytes("missing");
            });

            // An HTTP 404 is reported as GenericNetworkError but still carries the response, with
            // its status code, in the map.
            var (map, error) = Call(cb => NetworkUtility.GET(server.Url, null, null, cb, null));
            Assert.Equal(NetworkErrorCodes.GenericNetworkError, error.ErrorCode);
            Assert.Equal(404, ((HttpResponse)map[NetworkConstants.HttpResponseObject]).StatusCode);

            (map, error) = Call(cb => NetworkUtility.GET("http://127.0.0.1:" + StubServer.FreePort() + "/", null, null, cb, null));
            Assert.Null(map);
            Assert.Equal(NetworkErrorCodes.CannotConnectHostError, error.ErrorCode);

            (map, error) = Call(cb => NetworkUtility.GET("not a url", null, null, cb, null));
            Assert.Equal(NetworkErrorCodes.InvalidUrl, error.ErrorCode);

            (map, error) = Call(cb => NetworkUtility.GET(" ", null, null, cb, null));
            Assert.Equal(NetworkErrorCodes.GenericNetworkError, error.ErrorCode);

            (map, error) = Call(cb => NetworkUtility.POST(server.Url, null, null, RequestContentType.Json, 42, cb, null));
            Assert.Equal(NetworkErrorCodes.FormatContentError, error.ErrorCode);
        }

        private static Dictionary<string, object> IntegrityProperties(params object[] hosts)
        {
            // validateResp asks the client to check the response header as well as sending its
            // own.
            var properties = new Dictionary<string, object>
            {
                { "algo", "SHA256" }, { "salt", "pepper" }, { "headerName", "X-Integrity" }, { "validateResp", true }
            };
            // hostNamesList is added only when hosts are given, so a call with no hosts leaves the
            // key out.
            if (hosts.Length > 0)
                properties["hostNamesList"] = new List<object>(hosts);
            return properties;
        }

        [Fact]
        public void IntegrityHeaderIsSentAndResponseIsChecked()
        {
            bool tamper = false;
            using var server = new LoopbackServer((req, resp) =>
            {
                byte[] answer = Encoding.UTF8.GetBytes("{\"opstatus\":0}");
                string header = req.Headers["X-Integrity"];
                if (header != null)
                {
                    // The header has the form "rand;checksum"; the part before the semicolon is
                    // the client's random value.
                    string rand = header.Split(';')[0];
                    // An empty body stands in the checksum as the empty string.
                    string expected = Sha256("Request:pepper:" + rand + ":" + (req.Body.Length == 0 ? "" : Sha256(req.Body)));
                    // A wrong header gets 400, so a POST that ends with no error proves the client
                    // computed the same checksum.
                    resp.StatusCode = header == rand + ";" + expected ? 200 : 400;
                    // tamper appends "0" to the response checksum, so it no longer matches what
                    // the client computes.
                    resp.AddHeader("X-Integrity", Sha256("Response:pepper:" + rand + ":" + Sha256(answer)) + (tamper ? "0" : ""));
                }
                return answer;
            });
            MessageIntegrityManager.SetIntegrityCheck(IntegrityProperties("127.0.0.1"));

            var (map, error) = Call(cb => NetworkUtility.POST(server.Url, null, null, RequestContentType.Json, "{\"a\":1}", cb, null));
            Assert.Null(error);
            Assert.NotNull(server.Requests[0].Headers["X-Integrity"]);
            Assert.Equal("Successful", map[NetworkConstants.IntegrityStatus]);

            tamper = true;
            (map, error) = Call(cb => NetworkUtility.GET(server.Url, null, null, cb, null));
            Assert.Null(error);
            // A failed response check is reported as "Failed" in the map, not as an error.
            Assert.Equal("Failed", map[NetworkConstants.IntegrityStatus]);
        }

        [Fact]
        public void IntegrityIsSkippedByOptionOrHostAndBadPropertiesAreRefused()
        {
            using var server = new LoopbackServer((req, resp) => Encoding.UTF8.GetBytes("{}"));

            MessageIntegrityManager.SetIntegrityCheck(IntegrityProperties("127.0.0.1"));
            // skipMessageIntegrity in the options suppresses the header even for a listed host,
            // and the status is "NotDone".
            var (map, _) = Call(cb => NetworkUtility.GET(server.Url, null, null, cb, new Dictionary<string, object> { { "skipMessageIntegrity", true } }));
            Assert.Null(server.Requests[0].Headers["X-Integrity"]);
            Assert.Equal("NotDone", map[NetworkConstants.IntegrityStatus]);

            MessageIntegrityManager.SetIntegrityCheck(IntegrityProperties("*.example.com"));
            Call(cb => NetworkUtility.GET(server.Url, null, null, cb, null));
            Assert.Null(server.Requests[1].Headers["X-Integrity"]);

            MessageIntegrityManager.SetIntegrityCheck(IntegrityProperties("*.0.0.1"));
            Call(cb => NetworkUtility.GET(server.Url, null, null, cb, null));
            Assert.NotNull(server.Requests[2].Headers["X-Integrity"]);

            var bad = IntegrityProperties("127.0.0.1");
            bad.Remove("salt");
            // A missing salt, a host entry that is not a string (5) and an unknown algorithm are
            // each refused with the same error code.
            var e = Assert.Throws<NetworkException>(() => MessageIntegrityManager.SetIntegrityCheck(bad));
            Assert.Equal(NetworkErrorCodes.InvalidMessageIntergrityProperties, e.ErrorCode);
            e = Assert.Throws<NetworkException>(() => MessageIntegrityManager.SetIntegrityCheck(IntegrityProperties("127.0.0.1", 5)));
            Assert.Equal(NetworkErrorCodes.InvalidMessageIntergrityProperties, e.ErrorCode);
            bad = IntegrityProperties("127.0.0.1");
            bad["algo"] = "SHA999";
            e = Assert.Throws<NetworkException>(() => MessageIntegrityManager.SetIntegrityCheck(bad));
            Assert.Equal(NetworkErrorCodes.InvalidMessageIntergrityProperties, e.ErrorCode);
        }
    }
}
