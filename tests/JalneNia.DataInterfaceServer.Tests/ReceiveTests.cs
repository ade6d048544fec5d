/*
 * Posts reservation and cancellation JSON to the receive endpoint, then checks what the service
 * stored by reading the Booking table straight from MySQL, and what it sent by reading mails from
 * the fixture's SMTP sink. Every payload comes from NewReservation with a fresh reservation
 * number, so tests sharing the database never find each other's rows. BookingSql finds those rows
 * because the service stores the number as ClientReferenceNo. Answers carry responseCode and
 * message fields, which AssertAnswer checks together with the HTTP status.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JalneNia.DataInterfaceServer.Tests
{
    [Collection("Service")]
    public class ReceiveTests
    {
        /// <summary>
        /// Relative URL, so it goes over plain http to port 8080.
        /// </summary>
        private const string Url = "api/GarrilinReceiveReservation";
        private const string BookingSql = "SELECT * FROM Booking WHERE ClientReferenceNo = @ref";
        private readonly ServiceFixture m_Service;

        public ReceiveTests(ServiceFixture service)
        {
            m_Service = service;
        }

        /// <summary>
        /// Reads trip.reservationNumber, the value NewReservation randomises for each call.
        /// </summary>
        private static string Reference(string reservation) => (string)JObject.Parse(reservation)["trip"]["reservationNumber"];

        /// <summary>
        /// Builds a cancelledTrip payload for the given number, using a fixed api key and API
        /// version 1.0.
        /// </summary>
        private static string Cancellation(string reservationNumber)
            => new JObject { ["apiKey"] = "garrilin-local-key", ["apiVersion"] = "1.0", ["publishTime"] = "2026-12-10T10:00:00",
                ["cancelledTrip"] = new JObject { ["reservationNumber"] = reservationNumber, ["cancellationTime"] = "2026-12-10T10:00:00", ["cancellationNumber"] = "X1" } }.ToString();

        /// <summary>
        /// The message is checked with Contains, so a fragment such as "An error occurred" is
        /// enough.
        /// </summary>
        private static void AssertAnswer(HttpResponseMessage response, HttpStatusCode code, string responseCode, string message)
        {
            Assert.Equal(code, response.StatusCode);
            var json = ServiceFixture.Json(response);
            Assert.Equal(responseCode, (string)json["responseCode"]);
            Assert.Contains(message, (string)json["message"]);
        }

        [Fact]
        public void ReservationIsSavedThenUpdated()
        {
            var reservation = m_Service.NewReservation();
            var reference = Reference(reservation);
            var response = m_Service.Post(Url, reservation);
            var booking = ServiceFixture.Query(BookingSql, reference);
            Assert.Single(booking);
            // The booking number quoted in the answer is taken from the stored row, which ties the
            // answer to that row.
            AssertAnswer(response, HttpStatusCode.OK, "200", "Reservation received successfully: [" + booking[0]["BookingNumber"] + "]");
            Assert.Equal(1001L, booking[0]["RefClient"]);
            Assert.Equal(1L, booking[0]["RefPort"]);
            Assert.Equal(1L, booking[0]["RefSupplier"]);
            Assert.Equal(1L, booking[0]["RefVehicleTypeRequest"]);
            Assert.Equal(2, booking[0]["NoOfPax"]);
            // Each passenger is wrapped in ~ and its fields are joined by ^ (first name, last
            // name, phone, email). Missing fields stay empty, as for the second passenger, and the
            // two passengers give NoOfPax 2.
            Assert.Equal("~^Ada^Lovelace^0400000000^ada@example.test~~^Charles^Babbage^^~", booking[0]["PassengerInfoDelimited"]);
            Assert.Contains("^1^^Grand Hotel^1 George St^3^1^08:30^^Front door", (string)booking[0]["LocationInfoDelimited"]);
            Assert.Contains("^2^^^Sydney Airport SYD^1^2^10:30^QF400^", (string)booking[0]["LocationInfoDelimited"]);
            Assert.Contains("Pickup: Call on arrival", (string)booking[0]["ChauffeurInstructions"]);
            // WaitForMail polls the sink for up to about five seconds, so the success mail may
            // arrive after the HTTP answer.
            Assert.Contains(reference, m_Service.WaitForMail("booking@localhost"));

            // Reposting the same reservation number with a later pickup time must update the
            // booking: one row, the same Id, and 09:15 in place of 08:30.
            m_Service.Post(Url, reservation.Replace("2026-12-24T08:30:00", "2026-12-24T09:15:00"));
            var updated = ServiceFixture.Query(BookingSql, reference);
            Assert.Single(updated);
            Assert.Equal(booking[0]["Id"], updated[0]["Id"]);
            Assert.Contains("^09:15^", (string)updated[0]["LocationInfoDelimited"]);
        }

        [Fact]
        public void StopsAreSavedInSequenceWithTheAsDirectedDropOff()
        {
            // The stops are listed out of order (sequence 2 first). The second stop has a
            // lower-case city and its state folded into zipCode, so the service must normalise
            // both.
            var reservation = m_Service.NewReservation(json =>
            {
                json["trip"]["tripType"] = "multi-stop/as directed";
                json["trip"]["reservationStops"] = JArray.Parse(@"[
                    { ""stopSequence"": 2, ""locationType"": ""Address"", ""addressDetails"": { ""addressLine1"": ""5 Church St"", ""city"": ""Parramatta"", ""stateCode"": ""NSW"", ""zipCode"": ""2150"" } },
                    { ""stopSequence"": 1, ""locationType"": ""Address"", ""addressDetails"": { ""addressLine1"": ""9 Coward St"", ""city"": ""north sydney"", ""zipCode"": ""NSW 2060"" } } ]");
            });
            Assert.Equal(HttpStatusCode.OK, m_Service.Post(Url, reservation).StatusCode);
            var booking = ServiceFixture.Query(BookingSql, Reference(reservation))[0];
            // Location entries are joined by "~~" and the whole string is wrapped in "~". The
            // split therefore gives pickup, stop 1, stop 2, airport drop-off and the final
            // drop-off entry, in that order. The first entry keeps the leading "~" and the last
            // one keeps the trailing "~".
            var points = ((string)booking["LocationInfoDelimited"]).Split(new[] { "~~" }, System.StringSplitOptions.None);
            Assert.Equal(true, booking["AsDirected"]);
            Assert.Equal(5, points.Length);
            Assert.StartsWith("~^1^", points[0]);
            // 9 Coward St comes before 5 Church St, so the stored order follows stopSequence and
            // not the order of the array.
            Assert.StartsWith("^3^^^9 Coward St^^1^", points[1]);
            Assert.EndsWith("^1^", points[1]);
            Assert.StartsWith("^3^^^5 Church St^^4^", points[2]);
            Assert.StartsWith("^3^^^Sydney Airport SYD^1^2^10:30^QF400^", points[3]);
            // For an as-directed trip, an empty drop-off entry closes the list.
            Assert.Equal("^2^^^^^3^^^^^~", points[4]);
        }

        [Fact]
        public void MappingPicksAccountFacilityAndSupplier()
        {
            var reservation = m_Service.NewReservation(json =>
            {
                // A different reservation source is expected to map to client 1002 instead of
                // 1001, and a Limousine to leave RefSupplier NULL.
                json["trip"]["reservationSource"] = "GARRILIN UK";
                json["trip"]["vehicleType"] = "Limousine";
                var airport = json["trip"]["dropoffDetails"]["transportationCenterDetails"];
                airport["carrierNumber"] = "1";
                airport["domestic"] = false;
            });
            Assert.Equal(HttpStatusCode.OK, m_Service.Post(Url, reservation).StatusCode);
            var booking = ServiceFixture.Query(BookingSql, Reference(reservation))[0];
            Assert.Equal(1002L, booking["RefClient"]);
            Assert.Equal(System.DBNull.Value, booking["RefSupplier"]);
            // Carrier number "1" makes the flight field QF1 instead of QF400, and a non-domestic
            // flight turns the field before the time from 1 into 2.
            Assert.Contains("^2^^^Sydney Airport SYD^2^2^10:30^QF1^", (string)booking["LocationInfoDelimited"]);
        }

        [Fact]
        public void CancellationMarksTheBookingCancelled()
        {
            var reservation = m_Service.NewReservation();
            var reference = Reference(reservation);
            m_Service.Post(Url, reservation);
            // The booking must already exist, so the reservation is posted first.
            var response = m_Service.Post(Url, Cancellation(reference));
            var booking = ServiceFixture.Query(BookingSql, reference)[0];
            AssertAnswer(response, HttpStatusCode.OK, "200", "Cancellation received successfully: [" + booking["CancelNumber"] + "]");
            Assert.Equal(9L, booking["RefBookingStatus"]);
            Assert.Contains(reference, m_Service.WaitForMail("cancel@localhost"));

            // A cancellation for a number that was never imported is a 400 with responseCode 1002.
            AssertAnswer(m_Service.Post(Url, Cancellation("UNKNOWN")), HttpStatusCode.BadRequest, "1002", "Unable to find an imported booking for reservation number UNKNOWN");
        }

        [Fact]
        public void BadPayloadsGetErrorAnswers()
        {
            // A null body is sent as an empty string and rejected as an invalid payload. A bad key
            // or version is a 401 with codes 1 and 2. A payload missing required fields only gets
            // the generic 1002 message.
            AssertAnswer(m_Service.Post(Url, null), HttpStatusCode.BadRequest, "1001", "Invalid payload");
            AssertAnswer(m_Service.Post(Url, m_Service.NewReservation(j => j["apiKey"] = "wrong")), HttpStatusCode.Unauthorized, "1", "Api key [wrong]: invalid");
            AssertAnswer(m_Service.Post(Url, m_Service.NewReservation(j => j["apiVersion"] = "2.0")), HttpStatusCode.Unauthorized, "2", "Api version [2.0]: not supported");
            AssertAnswer(m_Service.Post(Url, m_Service.NewReservation(j => ((JObject)j["trip"]).Remove("reservationNumber"))), HttpStatusCode.BadRequest, "1002", "An error occurred");
            AssertAnswer(m_Service.Post(Url, m_Service.NewReservation(j => ((JObject)j["trip"]["pickupDetails"]).Remove("locationType"))), HttpStatusCode.BadRequest, "1002", "An error occurred");
        }

        [Fact]
        public void UnmappableAddressIsAUserErrorSentGzipped()
        {
            // An unknown city makes the suburb lookup fail. The error quotes city/state/postcode,
            // with NSW and 2000 taken from the template.
            var reservation = m_Service.NewReservation(j => j["trip"]["pickupDetails"]["addressDetails"]["city"] = "Nowhere");
            var request = new HttpRequestMessage(HttpMethod.Post, Url) { Content = new StringContent(reservation, System.Text.Encoding.UTF8, "application/json") };
            // HttpClient does not decompress by default, so the test asks for gzip, checks the
            // Content-Encoding header and inflates the body itself.
            request.Headers.Add("Accept-Encoding", "gzip");
            var response = m_Service.Client.SendAsync(request).Result;
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("gzip", response.Content.Headers.ContentEncoding);
            using (var reader = new StreamReader(new GZipStream(response.Content.ReadAsStreamAsync().Result, CompressionMode.Decompress)))
                Assert.Contains("invalid suburb/postcode/state:Nowhere/NSW/2000", (string)JObject.Parse(reader.ReadToEnd())["message"]);
            // The user error is also mailed to the user list address that the fixture set.
            Assert.Contains(Reference(reservation), m_Service.WaitForMail("user@localhost"));
        }

        [Fact]
        public void GzippedReservationIsSaved()
        {
            var reservation = m_Service.NewReservation();
            // gzip: true compresses the request body, so this checks that the service inflates
            // gzipped requests before saving them.
            Assert.Equal(HttpStatusCode.OK, m_Service.Post(Url, reservation, gzip: true).StatusCode);
            Assert.Single(ServiceFixture.Query(BookingSql, Reference(reservation)));
        }
    }
}
