/*
 * Checks the service's general endpoints through the shared fixture: the About route, unknown
 * routes, CORS headers, channel validation on api/CV and the fixed reply of the receive test
 * route. Each test sends one or a few requests and checks status codes, headers or JSON fields.
 */
using System.Net;
using System.Net.Http;
using Xunit;

namespace JalneNia.DataInterfaceServer.Tests
{
    [Collection("Service")]
    public class ServiceTests
    {
        private readonly ServiceFixture m_Service;

        public ServiceTests(ServiceFixture service)
        {
            m_Service = service;
        }

        [Fact]
        public void AboutAnswersTheAssemblyNameOverHttpAndHttps()
        {
            // The full assembly name includes version, culture and public key token. About returns
            // it as a JSON string, hence the quotes in the expected body.
            var name = typeof(Startup).Assembly.GetName().FullName;
            foreach (var url in new[] { "http://localhost:8080/api/About", "https://localhost:8443/api/About" })
            {
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                // gzip is offered, but the test expects no Content-Encoding, so About answers are
                // sent uncompressed, unlike the error answer in ReceiveTests.
                request.Headers.Add("Accept-Encoding", "gzip");
                var response = m_Service.Client.SendAsync(request).Result;
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("\"" + name + "\"", response.Content.ReadAsStringAsync().Result);
                Assert.Empty(response.Content.Headers.ContentEncoding);
            }
        }

        [Fact]
        public void UnknownRouteIsNotFound()
        {
            Assert.Equal(HttpStatusCode.NotFound, m_Service.Client.GetAsync("api/Nothing").Result.StatusCode);
        }

        [Fact]
        public void BrowserOriginsAreAllowed()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "api/About");
            // The request's Origin must be echoed back in Access-Control-Allow-Origin.
            request.Headers.Add("Origin", "http://client.test");
            Assert.Equal("http://client.test", string.Join(",", m_Service.Client.SendAsync(request).Result.Headers.GetValues("Access-Control-Allow-Origin")));

            // A CORS preflight for the reservation route must get 200 with POST among the allowed
            // methods.
            var preflight = new HttpRequestMessage(HttpMethod.Options, "api/GarrilinReceiveReservation");
            preflight.Headers.Add("Origin", "http://client.test");
            preflight.Headers.Add("Access-Control-Request-Method", "POST");
            var response = m_Service.Client.SendAsync(preflight).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("POST", response.Headers.GetValues("Access-Control-Allow-Methods"));
        }

        [Fact]
        public void ChannelValidationChecksTheKeyAgainstTheDatabase()
        {
            // A GET with no body is refused as a missing key, with the message in an api_key
            // field.
            var missing = m_Service.Client.GetAsync("api/CV").Result;
            Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
            Assert.Equal("API Key is missing", (string)ServiceFixture.Json(missing)["api_key"]);

            Assert.Equal(HttpStatusCode.OK, m_Service.Post("api/CV", "{\"APIKey\":\"" + ApiTools.GenerateAPIKey() + "\"}").StatusCode);

            // An unknown key gives 500 with the message in exceptionMessage, not 400 like a
            // missing key.
            var invalid = m_Service.Post("api/CV", "{\"APIKey\":\"madeup\"}");
            Assert.Equal(HttpStatusCode.InternalServerError, invalid.StatusCode);
            Assert.Equal("Invalid API Key", (string)ServiceFixture.Json(invalid)["exceptionMessage"]);

            // An empty POST body is treated the same as the GET without a key.
            var noBody = m_Service.Post("api/CV", null);
            Assert.Equal(HttpStatusCode.BadRequest, noBody.StatusCode);
            Assert.Equal("API Key is missing", (string)ServiceFixture.Json(noBody)["api_key"]);
        }

        [Fact]
        public void ReceiveTestAnswersTheFixedModel()
        {
            // An empty body still gets the fixed model answer.
            var response = m_Service.Post("api/GarrilinReceiveReservationTest", null);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var json = ServiceFixture.Json(response);
            Assert.Equal("200", (string)json["responseCode"]);
            Assert.Equal("Message", (string)json["message"]);
        }
    }
}
