/*
 * Sends a real POST through the logging HTTP handler to a local HttpListener, then reads what a
 * capturing logger recorded. The listener task captures the Request-Id header the handler added,
 * so the two log lines can be matched to it. A theory checks which content types the handler
 * counts as printable.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CalneVo.LoggingWebRequestHandlers;
using Common.Logging.Simple;
using Xunit;

namespace Libraries.Tests
{
    public class LoggingWebRequestHandlerTests
    {
        [Fact]
        public async Task Send_AddsARequestIdAndLogsBothPrintableBodies()
        {
            int port;
            // Binding to port 0 lets the system pick a free port; the listener is stopped at once
            // so HttpListener can take that port.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            string seenRequestId = null;
            // Serves exactly one request, records its Request-Id and answers with a small UTF-8
            // JSON body.
            var serve = Task.Run(async () =>
            {
                var ctx = await listener.GetContextAsync();
                seenRequestId = ctx.Request.Headers["Request-Id"];
                byte[] body = Encoding.UTF8.GetBytes("{\"answer\":42}");
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            });

            var adapter = new CapturingLoggerFactoryAdapter();
            using (var client = new HttpClient(new CommonLoggingWebRequestHandler(adapter.GetLogger("web"))))
            {
                var response = await client.PostAsync($"http://127.0.0.1:{port}/api/x", new StringContent("{\"q\":1}", Encoding.UTF8, "application/json"));
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("{\"answer\":42}", await response.Content.ReadAsStringAsync());
            }
            // Awaited so that seenRequestId is set before the assertions read it.
            await serve;
            listener.Stop();

            // The handler's request ID must parse as a GUID.
            Assert.True(Guid.TryParse(seenRequestId, out _));
            var messages = adapter.LoggerEvents.Select(e => e.RenderedMessage).ToList();
            Assert.Equal(2, messages.Count);
            // "Request:" is followed by two spaces so it lines up with "Response: "; both prefixes
            // are 10 characters long before the ID.
            Assert.StartsWith("Request:  " + seenRequestId + " - POST", messages[0]);
            Assert.Contains("{\"q\":1}", messages[0]);
            Assert.StartsWith("Response: " + seenRequestId + " - POST", messages[1]);
            Assert.Contains("{\"answer\":42}", messages[1]);
        }

        [Theory]
        [InlineData("text/html; charset=utf-8", true)]
        [InlineData("application/ld+json", true)]
        [InlineData("application/octet-stream", false)]
        [InlineData("video/mp4", false)]
        public void IsPrintable_TakesTextAndTheListedApplicationTypes(string contentType, bool printable)
        {
            // The one-byte body does not matter, only the Content-Type; TryAddWithoutValidation
            // keeps the header text as given, parameters included.
            var content = new ByteArrayContent(new byte[1]);
            content.Headers.TryAddWithoutValidation("Content-Type", contentType);
            Assert.Equal(printable, CommonLoggingWebRequestHandler.IsPrintable(content));
        }
    }
}
