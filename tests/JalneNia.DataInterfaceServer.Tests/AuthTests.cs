/*
 * Exercises the token endpoint /Authenticate and the /api/Auth proxy on the service hosted by
 * ServiceFixture. Each test sends a password-grant login with the client-side hash of the
 * password, then checks the status code and either the token fields or the error and
 * error_description fields of the JSON answer. The "Service" collection gives these tests the same
 * fixture instance as the other test classes, so the host is started once and the tests run one
 * after another.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JalneNia.DataInterfaceServer.Tests
{
    [Collection("Service")]
    public class AuthTests
    {
        /// <summary>
        /// Hash of "secret", which the tests expect to be the password of the seeded user jdoe.
        /// </summary>
        private static readonly string m_Password = Hash("secret");
        private readonly ServiceFixture m_Service;

        public AuthTests(ServiceFixture service)
        {
            m_Service = service;
        }

        // What a client sends for a stored password (WebAPIDataProvider.GetIdentityUser).
        private static string Hash(string storedPassword)
            => CryptTools.ComputeHash(storedPassword, CryptTools.HashAlgorithmEnum.SHA1, DataProvider.WebAPIDataProvider.SALT);

        /// <summary>
        /// The absolute https URL overrides the client's http BaseAddress, and .Result blocks until
        /// the answer arrives.
        /// </summary>
        private HttpResponseMessage Authenticate(Dictionary<string, string> form)
            => m_Service.Client.PostAsync("https://localhost:8443/Authenticate", new FormUrlEncodedContent(form)).Result;

        [Fact]
        public void TokenEndpointIssuesABearerToken()
        {
            var response = Authenticate(new Dictionary<string, string> { ["grant_type"] = "password", ["username"] = "jdoe", ["password"] = m_Password, ["key"] = ApiTools.APIKey });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var json = ServiceFixture.Json(response);
            Assert.False(string.IsNullOrEmpty((string)json["access_token"]));
            Assert.Equal("bearer", (string)json["token_type"]);
            // 7200 seconds, that is a two-hour token lifetime.
            Assert.Equal(7200, (long)json["expires_in"]);
            Assert.Equal("2", (string)json["user"]);
            Assert.Equal("3", (string)json["skillStep"]);
        }

        /// <summary>
        /// A key of null leaves the key field out, "" stands for the valid ApiTools.APIKey, and any
        /// other value is sent as it is. A null user name is sent as "", and a null password is
        /// sent as "" rather than as the hash of an empty string.
        /// </summary>
        [Theory]
        [InlineData(null, "jdoe", "secret", "validation", "API Key is missing")]
        [InlineData("wrong", "jdoe", "secret", "validation", "Invalid API Key")]
        [InlineData("", null, "secret", "validation", "UserName is missing")]
        [InlineData("", "jdoe", null, "validation", "Password must not be empty")]
        [InlineData("", "nobody", "secret", "invalid_grant", "The UserName or Password is incorrect.")]
        [InlineData("", "jdoe", "other", "invalid_grant", "The UserName or Password is incorrect.")]
        public void TokenEndpointRefusesBadLogins(string key, string userName, string password, string error, string description)
        {
            var form = new Dictionary<string, string> { ["grant_type"] = "password", ["username"] = userName ?? "", ["password"] = password == null ? "" : Hash(password) };
            if (key != null)
                form["key"] = key == "" ? ApiTools.APIKey : key;
            var response = Authenticate(form);
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            var json = ServiceFixture.Json(response);
            Assert.Equal(error, (string)json["error"]);
            Assert.Equal(description, (string)json["error_description"]);
        }

        [Fact]
        public void TokenEndpointHidesDatabaseErrors()
        {
            // Relies on a 60-character user name making the database lookup fail, and checks that
            // only the generic database_error and its description reach the client. The status
            // code is not asserted.
            var response = Authenticate(new Dictionary<string, string> { ["grant_type"] = "password", ["username"] = new string('x', 60), ["password"] = m_Password, ["key"] = ApiTools.APIKey });
            var json = ServiceFixture.Json(response);
            Assert.Equal("database_error", (string)json["error"]);
            Assert.Equal("Database Exception", (string)json["error_description"]);
        }

        [Fact]
        public void AuthProxyForwardsToTheTokenEndpointOverHttps()
        {
            // The proxy takes a camelCase JSON body (grantType, userName) instead of the form
            // fields that /Authenticate takes.
            string Login(string password) => new JObject { ["grantType"] = "password", ["userName"] = "jdoe", ["password"] = password, ["key"] = ApiTools.APIKey }.ToString();

            var ok = m_Service.Post("https://localhost:8443/api/Auth", Login(m_Password));
            Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
            Assert.Equal("bearer", (string)ServiceFixture.Json(ok)["token_type"]);
            Assert.Equal("3", (string)ServiceFixture.Json(ok)["skillStep"]);

            var wrong = m_Service.Post("https://localhost:8443/api/Auth", Login(Hash("other")));
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
            Assert.Equal("invalid_grant", (string)ServiceFixture.Json(wrong)["error"]);

            // Post turns a null body into an empty string, so this sends an empty request, which
            // is refused through the reason phrase rather than a JSON error.
            var empty = m_Service.Post("https://localhost:8443/api/Auth", null);
            Assert.Equal(HttpStatusCode.Unauthorized, empty.StatusCode);
            Assert.Equal("Invalid Auth Request", empty.ReasonPhrase);

            Assert.Equal(HttpStatusCode.Forbidden, m_Service.Post("api/Auth", Login(m_Password)).StatusCode);
        }
    }
}
