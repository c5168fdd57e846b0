/*
 * Every job of Restel, called through IHotel on a new Restel as the start calls it, with the start's
 * request files, against the supplier stand-in of stubs/ started on a free port of 127.0.0.1; then
 * the error paths that the jobs check. Each test has its own TraceId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Core;
using HotelBookingEngine;
using HotelSources;
using RestelServer;
using Xunit;

namespace HotelSources.Tests
{
    /// <summary>
    /// xUnit builds one instance of this fixture for all tests of RestelTests: the constructor runs
    /// before the first test and Dispose runs after the last, so every test shares one supplier
    /// server.
    /// </summary>
    public class SupplierFixture : IDisposable
    {
        private readonly SupplierServer server;

        public SupplierFixture()
        {
            // Port 0 lets the operating system pick a free loopback port; the probe is stopped
            // again so that SupplierServer.Start can bind that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = SupplierServer.Start(port);
            // HotelActionURL is static, so setting it once here points every new Restel created by
            // the tests at the local server; it must be set before any test runs.
            Restel.HotelActionURL = "http://127.0.0.1:" + port + "/xml/listen_xml.jsp?";
        }
        public void Dispose()
        {
            server.Stop();
        }
    }

    public class RestelTests : IClassFixture<SupplierFixture>
    {
        /// <summary>
        /// Thirty days ahead keeps the check-in in the future on any day the tests run; each helper
        /// ends the stay two days later, giving two nights.
        /// </summary>
        private static readonly DateTime CheckIn = DateTime.Today.AddDays(30);
        /// <summary>
        /// {0} and {1} take the check-in and check-out dates as yyyyMMdd; tests match with
        /// StartsWith because a real code goes on past this prefix with an encoded last '|'
        /// segment.
        /// </summary>
        private const string BedAndBreakfastRoomTypeCode = "1001#1#DBL#BB#{0:yyyyMMdd}#{1:yyyyMMdd}#2-0#165.00^1001#1#DBL#BB#{0:yyyyMMdd}#{1:yyyyMMdd}#2-1#165.00|34|";

        /// <summary>
        /// Reads a request from the requests folder beside the test assembly and turns it into T
        /// with the Deserialize extension.
        /// </summary>
        private static T Load<T>(string file)
        {
            return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "requests", file)).Deserialize<T>();
        }
        /// <summary>
        /// TraceId and stay dates are overwritten, so the dates in the file never matter and each
        /// test's searches, prices and bookings share one trace.
        /// </summary>
        private static HotelSearchRQ SearchRequest(string file, string traceId)
        {
            HotelSearchRQ request = Load<HotelSearchRQ>(file);
            request.TraceId = traceId;
            request.Request.StayDateRange = new StayDateRangeType { Start = CheckIn, End = CheckIn.AddDays(2) };
            return request;
        }
        private static HotelSearchRS Search(HotelSearchRQ request)
        {
            // Search fills a response passed by ref, so HotelStays and Filter start as empty
            // objects; tests that expect no stays can still read an empty list.
            HotelSearchRS response = new HotelSearchRS { HotelStays = new List<HotelStay>(), Filter = new FilterType() };
            IHotel hotel = new Restel();
            hotel.Search(request, ref response);
            return response;
        }
        private static HotelSearchRQ TwoDoubleRoomsRequest(string traceId)
        {
            HotelSearchRQ request = SearchRequest("search.xml", traceId);
            // Both room slots now hold the same object, so the request asks for two identical
            // rooms; search.xml must list at least two rooms for the index to exist.
            request.Request.Rooms[1] = request.Request.Rooms[0];
            return request;
        }
        private static HotelRoomRS Price(HotelSearchRQ request, string hotelId)
        {
            // The search result is discarded; it runs first with the same request and TraceId so
            // that Price follows a search, as in the start's order of calls.
            Search(request);
            IHotel hotel = new Restel();
            return hotel.Price(request, hotelId).Deserialize<HotelRoomRS>();
        }
        private static string RoomTypeCode(string traceId)
        {
            // Prices hotel |1001 on every board and takes the one bed and breakfast code for these
            // dates; Single throws, failing the test, if none or several match.
            return Price(SearchRequest("search.xml", traceId), "|1001").RoomTypes.Single(r => r.RoomTypeCode.StartsWith(string.Format(BedAndBreakfastRoomTypeCode, CheckIn, CheckIn.AddDays(2)))).RoomTypeCode;
        }
        private static CheckRatesRS CheckRates(string traceId, string roomTypeCode)
        {
            CheckRatesRQ request = Load<CheckRatesRQ>("checkrates.xml");
            request.TraceId = traceId;
            request.Accommodation.RoomTypeCode = roomTypeCode;
            // The stay dates must be the same two nights the room code was priced for, since the
            // code itself carries those dates.
            request.StayDateRange = new StayDateRangeType { Start = CheckIn, End = CheckIn.AddDays(2) };
            IHotel hotel = new Restel();
            return hotel.CheckRates(request).Deserialize<CheckRatesRS>();
        }
        /// <summary>
        /// The search is optional; when given, its GeneralInfo and CurrencyConversion are copied so
        /// the booking uses the currency the room was priced in. The raw reply string is returned
        /// because the failing cases expect an empty string.
        /// </summary>
        private static string Book(string traceId, string roomTypeCode, HotelSearchRQ search = null)
        {
            HotelBookRQ request = Load<HotelBookRQ>("book.xml");
            request.TraceId = traceId;
            request.Accommodation.RoomTypeCode = roomTypeCode;
            if (search != null)
            {
                request.GeneralInfo = search.GeneralInfo;
                request.CurrencyConversion = search.CurrencyConversion;
            }
            IHotel hotel = new Restel();
            return hotel.Book(request);
        }
        private static HotelCancelRQRS Cancel(string traceId, string supplierRef)
        {
            HotelCancelRQRS request = Load<HotelCancelRQRS>("cancel.xml");
            request.TraceId = traceId;
            request.SupplierRef = supplierRef;
            IHotel hotel = new Restel();
            return hotel.CancelBookingRQRS(request).Deserialize<HotelCancelRQRS>();
        }
        private static string[] Codes(HotelSearchRS response)
        {
            // Sorting makes the assertions independent of the order in which the response lists
            // hotels.
            return response.HotelStays.Select(s => s.BasicPropertyInfo.HotelCode).OrderBy(c => c).ToArray();
        }

        [Fact]
        public void SearchInOneCityGivesTheCheapestStayOfEachHotel()
        {
            HotelSearchRS response = Search(SearchRequest("search.xml", "search-one"));

            Assert.Equal(new[] { "|1001", "|1002", "|1003" }, Codes(response));
            HotelStay stay = response.HotelStays.Single(s => s.BasicPropertyInfo.HotelCode == "|1001");
            Assert.Equal("Gran Vía Plaza", stay.BasicPropertyInfo.HotelName);
            Assert.Equal("4", stay.BasicPropertyInfo.StarRating);
            Assert.Equal("ROOM ONLY", stay.BasicPropertyInfo.Meals);
            Assert.Equal(34, stay.SourceId);
            // 280.00 is the room-only stay, the cheapest of hotel |1001, while the bed and
            // breakfast stay costs 330.00.
            Assert.Equal(280.00m, stay.TotalAmount);
            Assert.Equal("4,2,5", response.Filter.HotelRating);
            Assert.Equal("ROOM ONLY,BED AND BREAKFAST", response.Filter.Meals);
        }

        [Fact]
        public void SearchInTwoCitiesGivesTheHotelsOfBoth()
        {
            HotelSearchRS response = Search(SearchRequest("search-cities.xml", "search-two"));

            Assert.Equal(new[] { "|1001", "|1002", "|1003", "|2001", "|2002", "|2003" }, Codes(response));
        }

        [Fact]
        public void SearchKeepsEveryHotelWhenTheFirstHasNoTown()
        {
            HotelSearchRQ request = SearchRequest("search.xml", "no-town");
            // Pointing the search at BCN puts it on the second city's hotels; all three are
            // expected back.
            request.Request.HotelCity.RestelCode = "BCN";

            Assert.Equal(new[] { "|2001", "|2002", "|2003" }, Codes(Search(request)));
        }

        [Fact]
        public void SearchWithMealTypeNarrowsTheSavedReplyToThatBoard()
        {
            // Both searches share the TraceId search-board; the first one, without a meal type,
            // runs before the narrowed one.
            Search(SearchRequest("search.xml", "search-board"));

            HotelSearchRS response = Search(SearchRequest("search-board.xml", "search-board"));

            Assert.Equal(new[] { "|1001", "|1003" }, Codes(response));
            // Only bed and breakfast stays remain: |1002 drops out and |1001 rises from 280.00 to
            // 330.00.
            Assert.Equal(330.00m, response.HotelStays.Single(s => s.BasicPropertyInfo.HotelCode == "|1001").TotalAmount);
            Assert.Equal("BED AND BREAKFAST", response.Filter.Meals);
        }

        [Fact]
        public void PriceListsTheHotelsRoomsOnTheChosenBoard()
        {
            // The hotel id adds the board after a second '|', so only the four bed and breakfast
            // rooms of |1001 come back.
            HotelRoomRS rooms = Price(SearchRequest("search.xml", "price"), "|1001|BED AND BREAKFAST");

            Assert.Equal("|1001", rooms.HotelCode);
            Assert.Equal("+34 910 000 101", rooms.PhoneNo);
            Assert.Equal(2, rooms.Images.Length);
            Assert.Equal(4, rooms.RoomTypes.Length);
            Assert.All(rooms.RoomTypes, r => Assert.Equal("Bed & Breakfast, Bed & Breakfast", r.BoardBasis));
            RoomsType cheapest = rooms.RoomTypes[0];
            Assert.Equal(330.00m, cheapest.TotalPrice);
            Assert.StartsWith(string.Format(BedAndBreakfastRoomTypeCode, CheckIn, CheckIn.AddDays(2)), cheapest.RoomTypeCode);
            // The last '|' segment of the code decodes to the price, currency and deadline joined
            // by '|', here 330.00, GBP and supplierdeadline.
            Assert.Equal("330.00|GBP|supplierdeadline", EncryptDecryptData.Decode(cheapest.RoomTypeCode.Split('|').Last()));
        }

        [Fact]
        public void PriceOfTwoLikeRoomsAtARetailRateIsTheSearchPrice()
        {
            HotelSearchRQ request = TwoDoubleRoomsRequest("price-retail");

            HotelRoomRS rooms = Price(request, "|1002");

            // Two like rooms at a retail rate cost 200.00 in both the search and the price reply.
            Assert.Equal(200.00m, Search(request).HotelStays.Single(s => s.BasicPropertyInfo.HotelCode == "|1002").TotalAmount);
            Assert.Equal(200.00m, rooms.RoomTypes[0].TotalPrice);
        }

        [Fact]
        public void CheckRatesReadsTheCancelPolicies()
        {
            // RoomTypeCode and CheckRates run under the same TraceId, checkrates.
            CheckRatesRS rates = CheckRates("checkrates", RoomTypeCode("checkrates"));

            Assert.Equal(HotelBookingStatus.Success, rates.Status);
            CancelPenaltyType[] penalties = rates.CancelPolicies.CancelPenalties;
            Assert.Equal(2, penalties.Length);
            Assert.Equal(AmountPercentTypeBasisType.NIGHTS, penalties[0].AmountPercent.BasisType);
            Assert.Equal(1, penalties[0].AmountPercent.NmbrOfNights);
            Assert.Equal(AmountPercentTypeBasisType.DEFAULT, penalties[1].AmountPercent.BasisType);
            // The second penalty is a 50.5 percent charge whose period ends on the check-in date.
            Assert.Equal(50.5m, penalties[1].AmountPercent.Percent);
            Assert.Equal(CheckIn, penalties[1].End);
        }

        [Fact]
        public void BookAfterCheckRatesConfirmsAndKeepsTheRecord()
        {
            string roomTypeCode = RoomTypeCode("book");
            // CheckRates runs before Book under the same TraceId; the test without it gets an
            // empty reply instead.
            CheckRates("book", roomTypeCode);

            HotelBookRS booking = Book("book", roomTypeCode).Deserialize<HotelBookRS>();

            Assert.Equal(HotelBookingStatus.Success, booking.Status);
            // The supplier reference is a RST1001- number, a '^', then another number; the cancel
            // test sends only the part before '^' back as the CancelId.
            Assert.Matches(@"^RST1001-\d+\^\d+$", booking.SupplierRef);
            Assert.Equal(2, booking.CancelPolicies.CancelPenalties.Length);
            // The booking record's name starts with the TraceId; it must show a True status and
            // the same supplier reference.
            string record = Audit.FetchHotelXml("Bookings/book_FB-0001.xml", "");
            Assert.Contains("<Status>True</Status>", record);
            Assert.Contains(booking.SupplierRef, record);
        }

        [Fact]
        public void CancelOfABookingSucceeds()
        {
            string roomTypeCode = RoomTypeCode("cancel");
            CheckRates("cancel", roomTypeCode);
            string supplierRef = Book("cancel", roomTypeCode).Deserialize<HotelBookRS>().SupplierRef;

            HotelCancelRQRS cancel = Cancel("cancel", supplierRef);

            Assert.Equal(HotelBookingStatus.Success, cancel.CancelStatus);
            Assert.Equal(supplierRef.Split('^')[0], cancel.CancelId);
        }

        [Fact]
        public void SearchWithoutRestelCredentialsFindsNothing()
        {
            HotelSearchRQ request = SearchRequest("search.xml", "no-credentials");
            request.AgentSupplierMapping[0].SupplierCode = "OTHER";

            HotelSearchRS response = Search(request);

            Assert.Empty(response.HotelStays);
            // xUnit runs the tests of one class one at a time, so the last non-empty line of
            // Audit.log belongs to this search.
            Assert.Contains("Credentials Not Found", Audit.FetchHotelXml("Audit.log", "").Split('\n').Last(l => l.Length > 0));
        }

        [Fact]
        public void SearchWithACheckInInThePastGivesNoStays()
        {
            HotelSearchRQ request = SearchRequest("search.xml", "past");
            request.Request.StayDateRange = new StayDateRangeType { Start = DateTime.Today.AddDays(-1), End = DateTime.Today.AddDays(1) };

            HotelSearchRS response = Search(request);

            Assert.Empty(response.HotelStays);
            // The reply is audited under the TraceId past; the date check puts its message there
            // instead of giving stays.
            Assert.Contains("Check-in date cannot be earlier than the current date.", Audit.FetchHotelXml("Restel/Search/RS_past", ""));
        }

        [Fact]
        public void BookWithoutCheckRatesSendsNothing()
        {
            Assert.Equal(string.Empty, Book("book-unchecked", RoomTypeCode("book-unchecked")));
            // The assertion expects an empty read, meaning no booking record was written for this
            // trace.
            Assert.Equal(string.Empty, Audit.FetchHotelXml("Bookings/book-unchecked_FB-0001.xml", ""));
        }

        [Fact]
        public void BookInAnotherCurrencyComparesThePriceInThatCurrency()
        {
            HotelSearchRQ search = SearchRequest("search.xml", "book-euros");
            search.GeneralInfo.RequestedCurrency = "EUR";
            // With factor 1.2 the room-only stay of 280.00 GBP becomes 280.00 × 1.2 = 336.00 EUR.
            search.CurrencyConversion = new List<CurrencyConversionType> { new CurrencyConversionType { FromCurrency = "GBP", CurrentConversionFactor = 1.2m } };
            RoomsType room = Price(search, "|1001").RoomTypes[0];
            CheckRates("book-euros", room.RoomTypeCode);

            Assert.Equal(336.00m, room.TotalPrice);
            // Passing the search carries EUR and the factor into the booking, so its price check
            // compares 336.00 EUR, not 280.00 GBP.
            Assert.Equal(HotelBookingStatus.Success, Book("book-euros", room.RoomTypeCode, search).Deserialize<HotelBookRS>().Status);
        }

        [Fact]
        public void BookThatFailsThePriceCheckSendsNoFurtherReservation()
        {
            // one room only and one bed and breakfast line, each for both rooms: the supplier's total is twice the price
            string roomTypeCode = Price(TwoDoubleRoomsRequest("book-mismatch"), "|1001").RoomTypes.First(r => r.RoomTypeCode.Contains('^')).RoomTypeCode;
            // The code containing '^' joins the two rooms' lines, which the supplier's reply
            // prices at twice the priced amount.
            CheckRates("book-mismatch", roomTypeCode);

            // The empty reply and the empty read of the booking request's audit show the price
            // check stops the booking before any reservation is sent.
            Assert.Equal(string.Empty, Book("book-mismatch", roomTypeCode));
            Assert.Equal(string.Empty, Audit.FetchHotelXml("Restel/Booking/RQ_book-mismatch", ""));
        }

        [Fact]
        public void CancelOfAnUnknownBookingFails()
        {
            Assert.Equal(HotelBookingStatus.Fail, Cancel("cancel-unknown", "RST9999-1^1").CancelStatus);
        }
    }
}
