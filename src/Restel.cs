using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using HotelBookingEngine;
using Core;
using System.Xml;
using System.Xml.Serialization;
using System.Web;
using System.Net;
using System.IO;
using System.Configuration;
using System.Security;

namespace HotelSources
{
    /// <summary>
    /// Implements IHotel for one supplier. Every public method except Search_Filter loads
    /// credentials into the fields below and sets traceid from its request. Calls on one instance
    /// therefore depend on the values the previous call left behind.
    /// </summary>
    public class Restel : IHotel
    {
        #region Global Variables
        /// <summary>
        /// Written by getCredentials through ref parameters and sent as a form field by
        /// GetSupplierRS on every supplier call, as is the password below.
        /// </summary>
        public string _userName = string.Empty;
        public string _password = string.Empty;
        /// <summary>
        /// Expected to hold at least three '^'-separated segments. The first goes out as afiliacion
        /// and the second as secacc; the third is sent as usuario in search and cancellation-fee
        /// requests. A value with fewer segments makes Split('^')[2] throw in GetSearchRQ and
        /// GetBookingRS.
        /// </summary>
        public string _Branch = string.Empty;
        /// <summary>
        /// Read once when the type is initialised. The app setting wins, and the literal is used
        /// only when the key is absent.
        /// </summary>
        public static string HotelActionURL = ConfigurationManager.AppSettings["HotelActionURL"] ?? "http://xml.hotelresb2b.com/xml/listen_xml.jsp?";
        /// <summary>
        /// Set by Search and Price. GetSearchRQ, GetSearchRS, GetRoomRS and GetRoomCombination read
        /// it, so they must run after one of those two methods has stored the request.
        /// </summary>
        HotelSearchRQ _searchRequest;
        /// <summary>
        /// Trace id of the current call. It is part of every Audit key, which is how later steps
        /// find the XML saved by earlier ones.
        /// </summary>
        string traceid = string.Empty;
        /// <summary>
        /// Multiplier from the supplier's GBP prices to the requested currency. Methods overwrite
        /// it only when the requested currency is not GBP; otherwise it keeps whatever value it
        /// last held, starting at 1.
        /// </summary>
        decimal ConversionRate = 1;
        #endregion Global Variables

        public Restel()
        {
        }
        /// <summary>
        /// Fills response with hotel stays for the requested city codes. With no meal type it
        /// queries the supplier: once per comma-separated code, in parallel, or once for a single
        /// code. With a meal type it only re-parses the results an earlier search with the same
        /// trace id saved.
        /// </summary>
        public void Search(HotelSearchRQ pSearchRequest, ref HotelSearchRS response)
        {
            try
            {
                // Without credentials nothing is sent and only an audit entry is written; response
                // is left exactly as passed in.
                if (getCredentials(pSearchRequest.AgentSupplierMapping))
                {
                    _searchRequest = pSearchRequest;
                    traceid = _searchRequest.TraceId;
                    int SupplierCount = 0;
                    int ParseCount = 0;

                    // An empty MealType marks a fresh search. A set MealType means the results are
                    // already saved and only need filtering again.
                    if (string.IsNullOrEmpty(_searchRequest.Request.MealType))
                    {
                        string searchRQ = string.Empty;
                        string searchRS = string.Empty;
                        try
                        {
                            // A comma means several city codes, each searched separately. The
                            // single-code sending block further down is skipped for this case by
                            // repeating the same Contains check.
                            if (pSearchRequest.Request.HotelCity.RestelCode.Contains(","))
                            {
                                string ResponseXml = string.Empty;
                                string RequestXml = string.Empty;
                                // Results go into a separate response so parallel parsing does not
                                // touch the caller's list. It starts with the caller's Filter, so
                                // the rating and meal lists build on what is already there.
                                HotelSearchRS response_multi = new HotelSearchRS();
                                response_multi.HotelStays = new List<HotelStay>();
                                response_multi.Filter = response.Filter;
                                // Guards everything the parallel bodies share: the two XML
                                // accumulators, response_multi and both counters.
                                object syncRoot = new object();
                                // Example: a RestelCode of A,B runs two bodies, one posting a
                                // request with provincia A and one with provincia B. Bodies finish
                                // in any order, so neither the order of hotels nor that of the
                                // concatenated XML is fixed.
                                Parallel.ForEach(pSearchRequest.Request.HotelCity.RestelCode.Split(','), CityCode =>
                                {
                                    string SearchRQ = GetSearchRQ(CityCode);
                                    string citySearchRS = string.Empty;
                                    // Building and posting run outside the lock, so the network
                                    // calls overlap; only the merging step is serialised.
                                    if (GetSupplierRS(SearchRQ, HotelActionURL, ref citySearchRS))
                                    {
                                        lock (syncRoot)
                                        {
                                            // Any XML declaration is removed so the pieces can sit
                                            // under one HotelRequests root in the audit copy.
                                            RequestXml += SearchRQ.Replace("<?xml version='1.0' encoding='utf-8'?>", "");
                                            ResponseXml += citySearchRS;
                                            // GetSearchRS wraps each city response in its own
                                            // HotelResults root, because MealType is empty on this
                                            // path.
                                            GetSearchRS(citySearchRS, ref response_multi, ref SupplierCount, ref ParseCount);
                                        }
                                    }
                                    else
                                    {
                                        // A failed city is logged under its own keys and
                                        // contributes nothing; the other cities still count.
                                        Audit.SaveXml("Restel/Search/RQ_" + CityCode + traceid, SearchRQ, string.Empty);
                                        Audit.SaveXml("Restel/Search/RS_" + CityCode + traceid, citySearchRS, string.Empty);
                                        Audit.Add(traceid, EventType.Search.ToString(), "supplier interation failed", string.Empty, "Restel", false, SearchRQ, citySearchRS, 0, 0);
                                    }
                                });

                                // Nothing is saved or appended when every city failed or no hotel
                                // got a positive price. A later Search_Filter or Price for this
                                // trace id then finds no saved search.
                                if (response_multi != null && response_multi.HotelStays != null && response_multi.HotelStays.Count > 0)
                                {
                                    // The merged copy is saved already wrapped in HotelResults,
                                    // the form Search_Filter and GetRoomRS expect when they read
                                    // it back.
                                    Audit.SaveXml("Restel/Search/RQ_" + traceid, "<HotelRequests>" + RequestXml + "</HotelRequests>", string.Empty);
                                    Audit.SaveXml("Restel/Search/RS_" + traceid, "<HotelResults>" + ResponseXml + "</HotelResults>", string.Empty);
                                    // Concat followed by ToList keeps any hotels already in
                                    // response and builds a new list that holds both.
                                    response.HotelStays = response.HotelStays.Concat(response_multi.HotelStays).ToList();
                                    Audit.Add(traceid, EventType.Search.ToString(), "successfull supplier interation", string.Empty, "Restel", true, "<HotelRequests>" + RequestXml + "</HotelRequests>", "<HotelResults>" + ResponseXml + "</HotelResults>", SupplierCount, ParseCount);
                                }
                            }
                            else
                            {
                                // For a single code only the request is built and saved here.
                                // Sending happens in the next block, whose own try reports parsing
                                // errors separately from request-building errors.
                                searchRQ = GetSearchRQ();
                                Audit.SaveXml("Restel/Search/RQ_" + traceid, searchRQ, string.Empty);
                            }
                        }
                        catch (Exception ex)
                        {
                            Audit.Add(traceid, EventType.Search.ToString(), "error while generating search request:-" + ex.Message, ex.ToString(), "Restel", false, string.Empty, string.Empty, 0, 0);
                        }
                        // The Contains test repeats the branch condition, so the multi-city path,
                        // already finished, sends nothing more here.
                        if (!pSearchRequest.Request.HotelCity.RestelCode.Contains(",") && GetSupplierRS(searchRQ, HotelActionURL, ref searchRS))
                        {
                            try
                            {
                                // Fixed certification file names are overwritten by every search
                                // that reaches this point.
                                Audit.SaveXml("Restel/Certification/Scenario4/Request110.xml", searchRQ, string.Empty);
                                Audit.SaveXml("Restel/Certification/Scenario4/Response110.xml", searchRS, string.Empty);
                                // Saved wrapped in HotelResults before parsing, so Search_Filter
                                // and Price can reuse it even if the parse below fails.
                                Audit.SaveXml("Restel/Search/RS_" + traceid, "<HotelResults>" + searchRS + "</HotelResults>", string.Empty);
                                // searchRS is still unwrapped here; GetSearchRS adds the root
                                // itself because MealType is empty.
                                GetSearchRS(searchRS, ref response, ref SupplierCount, ref ParseCount);
                                Audit.Add(traceid, EventType.Search.ToString(), "successfull supplier interation", string.Empty, "Restel", true, searchRQ, searchRS, SupplierCount, ParseCount);
                            }
                            catch (Exception ex)
                            {
                                Audit.Add(traceid, EventType.Search.ToString(), "exception while parsing response: Exception - " + ex.Message, ex.ToString(), "Restel", false, searchRQ, string.Empty, 0, 0);
                            }
                        }
                        else
                        {
                            // On the multi-city path failures were already logged per city, so
                            // only a single-code failure is recorded here.
                            if (!pSearchRequest.Request.HotelCity.RestelCode.Contains(","))
                            {
                                Audit.SaveXml("Restel/Search/RS_" + traceid, searchRS, string.Empty);
                                Audit.Add(traceid, EventType.Search.ToString(), "supplier interation failed", string.Empty, "Restel", false, searchRQ, searchRS, 0, 0);
                            }
                        }
                    }
                    else
                        Search_Filter(ref response);
                }
                else
                    Audit.Add(traceid, EventType.Search.ToString(), "Credentials Not Found", string.Empty, "Restel", false, string.Empty, string.Empty, 0, 0);
            }
            catch (Exception ex)
            {
                // Unexpected errors, such as a null HotelCity or Request, end the search with one
                // audit entry and leave response unchanged.
                Audit.Add(traceid, EventType.Search.ToString(), ex.Message, ex.ToString(), "Restel", false, string.Empty, string.Empty, 0, 0);
            }
        }
        /// <summary>
        /// Re-reads the wrapped results saved for the current traceid and parses them again,
        /// letting GetSearchRS apply the MealType filter. Because MealType is set, GetSearchRS adds
        /// no second HotelResults root. It relies on Search having already set traceid and
        /// _searchRequest.
        /// </summary>
        public void Search_Filter(ref HotelSearchRS response)
        {
            try
            {
                string searchRS = string.Empty;
                try
                {
                    int SupplierCount = 0;
                    int ParseCount = 0;
                    // The key matches the one Search saves. Results are found only when the same
                    // trace id first searched without a meal type.
                    searchRS = Audit.FetchHotelXml("Restel/Search/RS_" + traceid, "");
                    GetSearchRS(searchRS, ref response, ref SupplierCount, ref ParseCount);
                }
                catch (Exception ex)
                {
                    // The serialised search request is logged in place of supplier XML, since no
                    // request was sent on this path.
                    Audit.Add(traceid, EventType.Search.ToString(), "exception while applying mealtype filter: Exception- " + ex.Message, ex.ToString(), "Restel", false, _searchRequest.Serialize<HotelSearchRQ>(), string.Empty, 0, 0);
                }
            }
            catch (Exception ex)
            {
                Audit.Add(traceid, EventType.Search.ToString(), ex.Message, ex.ToString(), "Restel", false, string.Empty, string.Empty, 0, 0);
            }
        }
        /// <summary>
        /// Returns the serialised HotelRoomRS for one hotel, or an empty string on any failure. It
        /// reuses the saved search results when present and otherwise runs a fresh single-code
        /// search. It then saves the parsed rooms where CheckRates and booking look them up.
        /// </summary>
        public string Price(HotelSearchRQ pSearchRequest, string HotelId)
        {
            string roomRS = string.Empty;
            if (getCredentials(pSearchRequest.AgentSupplierMapping))
            {
                string priceRQ = string.Empty;
                string priceRS = string.Empty;
                _searchRequest = pSearchRequest;
                traceid = _searchRequest.TraceId;
                try
                {
                    // A non-empty saved entry means Search already ran for this trace id, so no
                    // supplier call is made.
                    priceRS = Audit.FetchHotelXml("Restel/Search/RS_" + traceid, "");
                    // A request is built only when nothing was saved. priceRQ staying empty later
                    // tells the code that the response came from the saved copy.
                    if (priceRS == string.Empty)
                        priceRQ = GetSearchRQ();
                }
                catch (Exception ex)
                {
                    Audit.Add(traceid, EventType.PriceRoom.ToString(), "error while generating search request: Exception - " + ex.Message, ex.ToString(), "Restel", false, priceRQ, string.Empty, 0, 0);
                }
                // Short-circuit evaluation calls the supplier only when no saved copy exists.
                if (priceRS != string.Empty || (GetSupplierRS(priceRQ, HotelActionURL, ref priceRS)))
                {
                    try
                    {
                        // A freshly fetched response is still unwrapped, so it gets the
                        // HotelResults root and is saved under the search key. The next Price call
                        // with this trace id then skips the supplier.
                        if (!string.IsNullOrEmpty(priceRQ))
                        {
                            priceRS = "<HotelResults>" + priceRS + "</HotelResults>";
                            Audit.SaveXml("Restel/Search/RS_" + traceid, priceRS, "");
                        }
                        // HotelId has the form |code or |code|meal; GetRoomRS splits it on '|'.
                        roomRS = GetRoomRS(priceRS, HotelId);
                        // CheckRatesRS, GetBookingRQ and GetBookingRS read this key back, so Price
                        // must run before them with the same trace id.
                        Audit.SaveXml("Rooms/ParseRS_" + traceid + "_" + HotelSource.Rest.ToString(), roomRS, "");
                    }
                    catch (Exception ex)
                    {
                        Audit.Add(traceid, EventType.PriceRoom.ToString(), "exception while parsing response: Exception - " + ex.Message, ex.ToString(), "Restel", false, priceRQ, string.Empty, 0, 0);
                    }
                }
                else
                    Audit.Add(traceid, EventType.PriceRoom.ToString(), "exception while supplier interation", string.Empty, "Restel", false, priceRQ, priceRS, 0, 0);
            }
            else
                Audit.Add(traceid, EventType.PriceRoom.ToString(), "Credentials Not Found", string.Empty, "Restel", false, string.Empty, string.Empty, 0, 0);

            // Empty when credentials were missing, the supplier call failed or the hotel code was
            // not found in the results.
            return roomRS;
        }
        #region  Private Method
        /// <summary>
        /// Builds the availability request from _searchRequest. A non-empty CityCode replaces the
        /// request's own RestelCode, so each parallel search asks for exactly one code.
        /// </summary>
        private string GetSearchRQ(string CityCode = "")
        {
            Request hb = _searchRequest.Request;
            StringBuilder pHotelSearch = new StringBuilder();
            pHotelSearch.Append("<peticion>");
            pHotelSearch.Append("<tipo>110</tipo>");
            pHotelSearch.Append("<nombre>Disponibilidad Prueba</nombre>");
            pHotelSearch.Append("<agencia>Agencia Prueba</agencia>");
            pHotelSearch.Append("<parametros>");
            // With no CityCode the whole RestelCode is sent, which on the single-code path is one
            // code.
            pHotelSearch.Append("<provincia>" + (string.IsNullOrEmpty(CityCode) ? hb.HotelCity.RestelCode : CityCode) + "</provincia>");
            pHotelSearch.Append("<poblacion></poblacion>");
            pHotelSearch.Append("<pais>" + hb.HotelCity.CountryCode + "</pais>");
            pHotelSearch.Append("<pais_cliente>ES</pais_cliente>");
            pHotelSearch.Append("<categoria>0</categoria>");
            pHotelSearch.Append("<radio>9</radio>");
            // Dates are written month first, with two-digit month and day and a four-digit year.
            pHotelSearch.Append("<fechaentrada>" + hb.StayDateRange.Start.ToString("MM/dd/yyyy") + "</fechaentrada>");
            pHotelSearch.Append("<fechasalida>" + hb.StayDateRange.End.ToString("MM/dd/yyyy") + "</fechasalida>");
            // Uses the first and third '^' segments of _Branch; fewer than three segments throws
            // here.
            pHotelSearch.Append("<afiliacion>" + _Branch.Split('^')[0] + "</afiliacion>");
            pHotelSearch.Append("<usuario>" + _Branch.Split('^')[2] + "</usuario>");
            // Room elements are numbered from 1, giving numhab1, paxes1 and edades1 for the first
            // requested room.
            int i = 1;
            foreach (RoomStayCandidatesType rm in hb.Rooms)
            {
                // A room without a guest count coded 10 leaves adult null, and reading adult.Count
                // below then throws.
                GuestCountType adult = rm.GuestCounts.Where(a => a.PaxCode == "10").FirstOrDefault();
                GuestCountType child = rm.GuestCounts.Where(a => a.PaxCode == "8").FirstOrDefault();
                //Adults - 10, child -  8               
                pHotelSearch.Append("<numhab" + i.ToString() + ">1</numhab" + i.ToString() + ">");
                // Example: 2 adults and a child entry with Count 1 and Age 5 yield
                // <paxes1>2-1</paxes1> and <edades1>5</edades1>. Without a child entry the value
                // is 2-0 and no edades element is written.
                pHotelSearch.Append("<paxes" + i.ToString() + ">" + adult.Count + "-" + (child != null ? child.Count : "0") + "</paxes" + i.ToString() + ">");
                if (child != null) pHotelSearch.Append("<edades" + i.ToString() + ">" + child.Age + "</edades" + i.ToString() + ">");
                i++;
            }
            pHotelSearch.Append("<idioma>2</idioma>");
            pHotelSearch.Append("<informacion_hotel>1</informacion_hotel>");
            pHotelSearch.Append("<tarifas_reembolsables>1</tarifas_reembolsables>");
            pHotelSearch.Append("<comprimido>2</comprimido>");
            pHotelSearch.Append("<gastos>1</gastos>");
            pHotelSearch.Append("</parametros>");
            pHotelSearch.Append("</peticion>");
            return pHotelSearch.ToString();
        }
        /// <summary>
        /// Deserialises supplier search results and appends one HotelStay for each hotel whose
        /// first room combination has a positive price under the meal filter. It also grows the
        /// shared Filter lists of star ratings and meals. SupplierCount counts every hotel read and
        /// ParseCount those added. Both are ref so the parallel search can total them across
        /// cities.
        /// </summary>
        private void GetSearchRS(string searchRS, ref HotelSearchRS response, ref int SupplierCount, ref int ParseCount)
        {
            try
            {
                //Conversion Rate
                if (_searchRequest.GeneralInfo.RequestedCurrency != "GBP")
                {
                    // Example: an EUR request with a GBP factor of 1.17 turns a 100 GBP rate into
                    // 117.00. Without a GBP entry FirstOrDefault returns null, the property read
                    // throws into the catch below, and nothing from this text is added.
                    ConversionRate = _searchRequest.CurrencyConversion.Where(x => x.FromCurrency == "GBP").FirstOrDefault().CurrentConversionFactor;
                }

                // Only raw supplier text needs the root. With a meal type the text comes from the
                // saved copy, which already has it. Double newlines are removed before wrapping.
                if (string.IsNullOrEmpty(_searchRequest.Request.MealType))
                    searchRS = "<HotelResults>" + searchRS.Replace("\n\n", String.Empty) + "</HotelResults>";
                SerializeDeserialize<HotelResults> sd = new SerializeDeserialize<HotelResults>();
                // The HotelResults root holds one Respuesta per supplier response, so a merged
                // multi-city copy is read in one pass.
                HotelResults hResults = sd.DeserializeData(searchRS.Replace("<?xml version=\"1.0\"?>", ""));
                if (hResults != null)
                {
                    foreach (Respuesta data in hResults.Respuesta)
                    {
                        // A response lacking Param, Hotls or Hot throws here and ends parsing for
                        // the remaining hotels in this text.
                        foreach (Hot hotel in data.Param.Hotls.Hot)
                        {
                            // Counted before any filtering, so SupplierCount includes hotels later
                            // dropped for having no price.
                            SupplierCount = SupplierCount + 1;
                            HotelStay hStay = new HotelStay();
                            hStay.SourceId = (int)HotelSource.Rest;
                            hStay.BasicPropertyInfo = new BasicPropertyInfoType();
                            if (hotel.Cod != null)
                                hStay.BasicPropertyInfo.HotelCode = "|" + hotel.Cod;
                            if (hotel.Nom != null && string.IsNullOrEmpty(hStay.BasicPropertyInfo.HotelName))
                                hStay.BasicPropertyInfo.HotelName = hotel.Nom;
                            // When the new stay has no address lines yet, an address with one
                            // empty line slot is created and given the hotel's city.
                            if ((hotel.Pob != null && hStay.BasicPropertyInfo.Address == null) || hStay.BasicPropertyInfo.Address?.AddressLines == null)
                            {
                                hStay.BasicPropertyInfo.Address = new AddressType();
                                hStay.BasicPropertyInfo.Address.AddressLines = new string[1];
                                hStay.BasicPropertyInfo.Address.CityName = hotel.Pob;
                            }
                            if (string.IsNullOrEmpty(hStay.BasicPropertyInfo.HotelPictures))
                                hStay.BasicPropertyInfo.HotelPictures = hotel.Foto;
                            if (string.IsNullOrEmpty(hStay.BasicPropertyInfo.HotelDescription))
                                hStay.BasicPropertyInfo.HotelDescription = hotel.Desc;
                            if (hotel.Cat != null && string.IsNullOrEmpty(hStay.BasicPropertyInfo.StarRating))
                            {
                                hStay.BasicPropertyInfo.StarRating = HotelProperty.GetStarRating(hotel.Cat);

                                // Ratings are kept as a comma list without repeats, checked by
                                // substring. Example: adding 4 to "3,5" gives "3,5,4", and a later
                                // 4 is skipped.
                                if (response.Filter.HotelRating == null || !response.Filter.HotelRating.Contains(hStay.BasicPropertyInfo.StarRating))
                                {
                                    response.Filter.HotelRating = response.Filter.HotelRating + (!string.IsNullOrEmpty(response.Filter.HotelRating) ? "," : "") + hStay.BasicPropertyInfo.StarRating;
                                }
                            }

                            decimal totalPrice = decimal.Zero;
                            string boardBasis = string.Empty;
                            // Mapped board names of every counted rate are appended here without
                            // separators and later stored as the stay's BedType.
                            string HotelBoardBasis = string.Empty;//get all boards

                            #region group rooms for roomrecombination
                            List<Reg> filterRooms = new List<Reg>();
                            // Flattens the hotel's occupancy groups, room types and rates into one
                            // list of Reg copies. Each copy is tagged with its room name and the
                            // occupancy code of its group.
                            foreach (Pax p in hotel.Res.Pax)
                            {
                                foreach (Hab hb in p.Hab)
                                {
                                    foreach (Reg r in hb.Reg)
                                    {
                                        Reg reg = new Reg();
                                        reg.RoomName = hb.Desc;
                                        reg.AdultChldCode = p.Cod;
                                        reg.Lin = r.Lin;
                                        reg.Esr = r.Esr;
                                        reg.Div = r.Div;
                                        reg.Prr = r.Prr;
                                        reg.Pvp = r.Pvp;
                                        reg.Nr = r.Nr;
                                        reg.Cod = r.Cod;

                                        // With a meal filter, a rate is kept when its mapped board
                                        // name occurs anywhere in the upper-cased filter text,
                                        // with '&' spelled as AND.
                                        if (!string.IsNullOrEmpty(_searchRequest.Request.MealType))
                                        {
                                            if (_searchRequest.Request.MealType.ToUpper().Replace("&", "AND").Contains(MapHotelBoardBasis.GetMappedBoardBasis(getMealType(r.Cod))))
                                                filterRooms.Add(reg);
                                        }
                                        else
                                            filterRooms.Add(reg);
                                    }
                                }
                            }

                            // The requested rooms' order defines the order of rooms inside every
                            // combination built below.
                            RoomStayCandidatesType[] RoomOccupancy = _searchRequest.Request.Rooms;
                            // Parsing Prr as decimal and sorting puts each room's cheapest rate
                            // first. A non-numeric Prr throws and stops parsing for the remaining
                            // hotels.
                            filterRooms = filterRooms.AsEnumerable().OrderBy(o => Convert.ToDecimal(o.Prr)).ToList();
                            List<List<Reg>> SeparateRoomList = new List<List<Reg>>();
                            foreach (var RoomStay in RoomOccupancy)
                            {
                                // For each requested room, keeps the rates whose occupancy code is
                                // adults-children. Adults come from the room's first guest count
                                // and children from the second when there are exactly two.
                                // Example: counts 2 and 1 select rates coded 2-1; a single count 2
                                // selects 2-0.
                                var sRoom = filterRooms.OrderBy(o => Convert.ToDecimal(o.Prr)).ToList().Where(y => y.AdultChldCode == RoomStay.GuestCounts[0].Count + '-' + Convert.ToInt32(RoomStay.GuestCounts.Length == 2 ? RoomStay.GuestCounts[1].Count : "0")).ToList<Reg>();
                                SeparateRoomList.Add(sRoom);
                            }
                            // The branches below replace the per-room lists with their Cartesian
                            // product, one list per combination. With more than four rooms no
                            // branch runs and the per-room lists stay as they are.
                            if (RoomOccupancy.Length == 1)
                            {
                                var result1 = from dt1 in SeparateRoomList[0].AsEnumerable()
                                              select new { dt1 };
                                SeparateRoomList.Clear(); //Previous data clear
                                foreach (var item in result1)
                                {
                                    filterRooms = new List<Reg>();
                                    filterRooms.Add(item.dt1);

                                    SeparateRoomList.Add(filterRooms);
                                }
                            }
                            // Example: two rooms with 3 and 4 matching rates give 12 combinations.
                            // A room with no matching rate makes the product empty, so the hotel
                            // ends up with no price and is not added.
                            if (RoomOccupancy.Length == 2)
                            {
                                var result1 = (from dt1 in SeparateRoomList[0].AsEnumerable()
                                              from dt2 in SeparateRoomList[1].AsEnumerable()
                                              select new { dt1, dt2 }).ToList();
                                SeparateRoomList.Clear(); //Previous data clear
                                foreach (var item in result1)
                                {
                                    filterRooms = new List<Reg>();
                                    filterRooms.Add(item.dt1);
                                    filterRooms.Add(item.dt2);
                                    SeparateRoomList.Add(filterRooms);
                                }
                            }

                            if (RoomOccupancy.Length == 3)
                            {
                                var result1 = (from dt1 in SeparateRoomList[0].AsEnumerable()
                                              from dt2 in SeparateRoomList[1].AsEnumerable()
                                              from dt3 in SeparateRoomList[2].AsEnumerable()
                                              select new { dt1, dt2, dt3 }).ToList();

                                SeparateRoomList.Clear(); //Previous data clear

                                foreach (var item in result1)
                                {
                                    filterRooms = new List<Reg>();
                                    filterRooms.Add(item.dt1);
                                    filterRooms.Add(item.dt2);
                                    filterRooms.Add(item.dt3);

                                    SeparateRoomList.Add(filterRooms);
                                }
                            }
                            // Four rooms can multiply into many combinations, so only the first
                            // 1200 in product order are copied below.
                            if (RoomOccupancy.Length == 4)
                            {
                                var result1 = (from RM1 in SeparateRoomList[0].AsEnumerable()
                                               from RM2 in SeparateRoomList[1].AsEnumerable()
                                               from RM3 in SeparateRoomList[2].AsEnumerable()
                                               from RM4 in SeparateRoomList[3].AsEnumerable()
                                               select new { RM1, RM2, RM3, RM4 }).ToList();
                                int iSampleS = 0;  //using for sample results;
                                SeparateRoomList.Clear(); //Previous data clear

                                foreach (var item in result1)
                                {
                                    if (iSampleS < 1200)
                                    {
                                        filterRooms = new List<Reg>();
                                        filterRooms.Add(item.RM1);
                                        filterRooms.Add(item.RM2);
                                        filterRooms.Add(item.RM3);
                                        filterRooms.Add(item.RM4);

                                        SeparateRoomList.Add(filterRooms);
                                        iSampleS++;
                                    }
                                    else
                                        break;
                                }
                            }
                            // Distinct compares lists by reference, so it removes none of these
                            // freshly built lists. Take(1) keeps the first combination, which
                            // pairs every room's lowest-Prr rate because each input list was
                            // sorted.
                            SeparateRoomList = SeparateRoomList.Distinct().Take(1).ToList();
                            #endregion group rooms for roomrecombination
                            // Here the meal filter is an exact match against the upper-cased,
                            // comma-split MealType, unlike the substring test used when collecting
                            // rates. A rate failing it adds neither price nor meal names.
                            foreach (var list in SeparateRoomList)
                            {
                                foreach (Reg r in list)
                                {
                                    boardBasis = MapHotelBoardBasis.GetMappedBoardBasis(getMealType(r.Cod));
                                    if ((string.IsNullOrEmpty(_searchRequest.Request.MealType) || _searchRequest.Request.MealType.ToUpper().Split(',').Contains(boardBasis)))
                                    {

                                        if (response.Filter.Meals == null || !response.Filter.Meals.Contains(boardBasis))
                                        {
                                            // Only boards that MapHotelBoardBasis accepts as
                                            // master boards enter the response-wide meal filter;
                                            // the stay's own list below takes every board.
                                            if (MapHotelBoardBasis.IsMasterBoardBasis(boardBasis))
                                            {
                                                response.Filter.Meals = response.Filter.Meals + (!string.IsNullOrEmpty(response.Filter.Meals) ? "," : "") + boardBasis;
                                            }
                                        }

                                        if (hStay.BasicPropertyInfo.Meals == null || !hStay.BasicPropertyInfo.Meals.Contains(boardBasis))
                                        {
                                            hStay.BasicPropertyInfo.Meals = hStay.BasicPropertyInfo.Meals + (!string.IsNullOrEmpty(hStay.BasicPropertyInfo.Meals) ? "," : "") + boardBasis;
                                        }
                                        string strPrice = string.Empty;
                                        // A rate uses Pvp when it is present and higher than Prr,
                                        // otherwise Prr, divided by the second '#' field of its
                                        // first Lin. Example: Pvp 120 and Prr 100 with a second
                                        // field of 2 give 60.
                                        if (r.Pvp != null && Convert.ToDecimal(r.Pvp) > Convert.ToDecimal(r.Prr))
                                            strPrice = (Convert.ToDecimal(r.Pvp) / Convert.ToDecimal(r.Lin[0].Split('#')[1])).ToString();
                                        else
                                            strPrice = (Convert.ToDecimal(r.Prr) / Convert.ToInt32(r.Lin[0].Split('#')[1])).ToString();

                                        HotelBoardBasis += MapHotelBoardBasis.GetMappedBoardBasis(getMealType(r.Cod));
                                        // Each rate is converted and rounded to two places before
                                        // summing, so the total is a sum of rounded amounts.
                                        totalPrice += Math.Round(Convert.ToDecimal(strPrice) * ConversionRate, 2);
                                    }
                                }
                            }
                            // A zero total means an empty combination or no rate passing the
                            // filter, and the hotel is left out.
                            if (totalPrice > 0)
                            {
                                // HotelBoardBasis is appended to BedType unless BedType already
                                // contains that exact text.
                                if (hStay.BasicPropertyInfo.BedType == null || !hStay.BasicPropertyInfo.BedType.Contains(HotelBoardBasis))
                                {
                                    hStay.BasicPropertyInfo.BedType = hStay.BasicPropertyInfo.BedType + (!string.IsNullOrEmpty(hStay.BasicPropertyInfo.BedType) ? "," : "") + HotelBoardBasis;
                                }
                                hStay.TotalAmount = Math.Round(totalPrice, 2);
                                ParseCount = ParseCount + 1;
                                // ParseCount rises only for hotels actually added to the response.
                                response.HotelStays.Add(hStay);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure stops parsing for the remaining hotels; stays already appended
                // remain in response.
                Audit.Add(traceid, EventType.Search.ToString(), ex.Message, ex.ToString(), "Restel", false, string.Empty, string.Empty, 0, 0);
            }
        }
        #region Room Search RS
        /// <summary>
        /// Builds the serialised HotelRoomRS for the hotel whose code is the second '|' segment of
        /// hotelId. It adds data from a per-hotel information request and the room combinations.
        /// Returns an empty string if the hotel is absent or an exception is thrown before any
        /// match is serialised.
        /// </summary>
        private string GetRoomRS(string pPriceRS, string hotelId)
        {
            string roomRS = string.Empty;
            try
            {
                //Conversion Rate
                if (_searchRequest.GeneralInfo.RequestedCurrency != "GBP")
                {
                    // Same GBP conversion rule as GetSearchRS. The rate also reaches
                    // GetRoomCombination through the shared field.
                    ConversionRate = _searchRequest.CurrencyConversion.Where(x => x.FromCurrency == "GBP").FirstOrDefault().CurrentConversionFactor;
                }
                SerializeDeserialize<HotelResults> sd = new SerializeDeserialize<HotelResults>();
                // pPriceRS must already be wrapped in HotelResults, which both paths in Price
                // provide.
                HotelResults hResults = sd.DeserializeData(pPriceRS.Replace("<?xml version=\"1.0\"?>", ""));

                // Example: "|1234|HALF BOARD" splits into "", "1234" and "HALF BOARD", giving code
                // 1234 and a meal filter; "|1234" gives no filter. A hotelId without '|' makes
                // index 1 throw below.
                string[] HotelList = hotelId.Split('|');
                string sFilterMealType = string.Empty;
                if (hotelId.Split('|').Count() > 2)
                    sFilterMealType = !string.IsNullOrEmpty(hotelId.Split('|')[2]) ? hotelId.Split('|')[2] : "";
                HotelRoomRS hotelRoom = new HotelRoomRS();

                hotelRoom.EchoToken = _searchRequest.EchoToken;
                hotelRoom.TransactionIdentifier = traceid;
                hotelRoom.TimeStamp = DateTime.Now;
                hotelRoom.SourceId = (int)HotelSource.Rest;
                // These stay empty here and are passed by ref to GetRoomCombination, which sets
                // them on every room type.
                BasicAmenity _RoomAmenities = new BasicAmenity();
                string _OtherAmenities = string.Empty;
                foreach (Respuesta data in hResults.Respuesta)
                {
                    foreach (Hot hotel in data.Param.Hotls.Hot)
                    {
                        // Every hotel with the matching code is processed. If the code appears
                        // more than once, for example across cities, the last one's serialisation
                        // is returned.
                        if (hotel.Cod == HotelList[1])
                        {
                            if (hotel.Cod != null) hotelRoom.HotelCode = "|" + hotel.Cod;
                            if (hotel.Nom != null && string.IsNullOrEmpty(hotelRoom.HotelName)) hotelRoom.HotelName = hotel.Nom;
                            if (hotel.Lat != null) hotelRoom.Latitude = hotel.Lat;
                            if (hotel.Lon != null) hotelRoom.Longitude = hotel.Lon;
                            if (hotel.Desc != null) hotelRoom.HotelDescription = hotel.Desc;
                            StringBuilder pHotelSearch = new StringBuilder();
                            string CommonHS = string.Empty;
                            pHotelSearch.Append("<peticion>");
                            pHotelSearch.Append("<tipo>15</tipo>");
                            pHotelSearch.Append("<nombre>Servicio de información de hotel</nombre>");
                            pHotelSearch.Append("<agencia>Agencia prueba</agencia>");
                            pHotelSearch.Append("<parametros>");
                            pHotelSearch.Append("<codigo>" + hotel.Cod + "</codigo>");
                            pHotelSearch.Append("<idioma>2</idioma>");
                            pHotelSearch.Append("</parametros>");
                            pHotelSearch.Append("</peticion>");
                            // The information call is optional. When it fails, images, facilities
                            // and contact details are skipped, but rooms are still priced.
                            if (GetSupplierRS(pHotelSearch.ToString(), HotelActionURL, ref CommonHS))
                            {
                                SerializeDeserialize<Respuesta> sdh = new SerializeDeserialize<Respuesta>();
                                // Fotos, Servicios and ServiciosHabitacion are read without null
                                // checks. A response lacking one throws into the method's catch,
                                // and no room response is produced for this hotel.
                                Respuesta CommonRS = sdh.DeserializeData(CommonHS.Replace("<?xml version=\"1.0\"?>", ""));
                                int k = 0;
                                // The array is sized on the first photo and filled by index k, so
                                // it ends with one entry per photo. With no photos, Images is left
                                // unset.
                                foreach (string image in CommonRS.Parametros.Hotel.Fotos.Foto)
                                {
                                    if (k == 0)
                                    {
                                        hotelRoom.Images = new Image[CommonRS.Parametros.Hotel.Fotos.Foto.Count];
                                        hotelRoom.Images[0] = new Image();
                                        hotelRoom.Images[0].Url = image;
                                        k++;
                                    }
                                    else
                                    {
                                        hotelRoom.Images[k] = new Image();
                                        hotelRoom.Images[k].Url = image;
                                        k++;
                                    }
                                }
                                hotelRoom.Facilities = new List<HotelFacilities>();
                                foreach (Servicio facilities in CommonRS.Parametros.Hotel.Servicios.Servicio)
                                {
                                    if (!string.IsNullOrEmpty(facilities.DescServ))
                                        hotelRoom.Facilities.Add(new HotelFacilities { Type = facilities.DescServ, Description = facilities.DescServ, Value = "" });
                                }
                                foreach (ServicioHabitacion facilities in CommonRS.Parametros.Hotel.ServiciosHabitacion.ServicioHabitacion)
                                {
                                    if (!string.IsNullOrEmpty(facilities.Descripciones))
                                        hotelRoom.Facilities.Add(new HotelFacilities { Type = facilities.Descripciones, Description = facilities.Descripciones, Value = "" });
                                }
                                if (CommonRS.Parametros.Hotel.Direccion != null)
                                    hotelRoom.Address = CommonRS.Parametros.Hotel.Direccion;
                                if (!string.IsNullOrEmpty(CommonRS.Parametros.Hotel.Telefono))
                                    hotelRoom.PhoneNo = CommonRS.Parametros.Hotel.Telefono;
                                if (!string.IsNullOrEmpty(CommonRS.Parametros.Hotel.Mail))
                                    hotelRoom.Email = CommonRS.Parametros.Hotel.Mail;
                                if (!string.IsNullOrEmpty(CommonRS.Parametros.Hotel.Categoria))
                                    hotelRoom.StarRating = CommonRS.Parametros.Hotel.Categoria;
                                if (!string.IsNullOrEmpty(CommonRS.Parametros.Hotel.Checkin))
                                    hotelRoom.CheckInTime = CommonRS.Parametros.Hotel.Checkin;
                                if (!string.IsNullOrEmpty(CommonRS.Parametros.Hotel.Checkout))
                                    hotelRoom.CheckOutTime = CommonRS.Parametros.Hotel.Checkout;
                                hotelRoom.GTCityId = _searchRequest.Request.HotelCity.GTCityId;
                                hotelRoom.CountryCode = _searchRequest.Request.HotelCity.CountryCode;
                                if (!string.IsNullOrEmpty(hotel.Pob))
                                    hotelRoom.CityName = hotel.Pob;
                            }
                            // Repeated outside the information branch so the name is set even when
                            // that call failed.
                            if (hotel.Nom != null && string.IsNullOrEmpty(hotelRoom.HotelName)) hotelRoom.HotelName = hotel.Nom;
                            // GTCityId and CountryCode are assigned after GetCityInfo, so the
                            // search request's values are the ones kept.
                            HotelProperty.GetCityInfo(ref hotelRoom, _searchRequest.Request.HotelCity);
                            hotelRoom.GTCityId = _searchRequest.Request.HotelCity.GTCityId;
                            hotelRoom.CountryCode = _searchRequest.Request.HotelCity.CountryCode;
                            // RoomTypes come from GetRoomCombination, filtered by the meal segment
                            // of hotelId when present.
                            hotelRoom.RoomTypes = GetRoomCombination(hotel, HotelList[1], ref _RoomAmenities, ref _OtherAmenities, sFilterMealType, hotelRoom.SourceId).ToArray();

                            roomRS = hotelRoom.Serialize<HotelRoomRS>();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception, roomRS keeps its prior value: empty, or the serialisation of an
                // earlier matching hotel.
                Audit.Add(traceid, EventType.PriceRoom.ToString(), ex.Message, ex.ToString(), "Restel", false, string.Empty, string.Empty, 0, 0);
            }
            return roomRS;
        }
        /// <summary>
        /// Groups the hotel's rates into combinations that cover the requested rooms, the same way
        /// GetSearchRS does, but keeps up to 200. It turns each combination into a priced RoomsType
        /// whose RoomTypeCode carries the supplier line codes that CheckRates and Book later send.
        /// </summary>
        private List<RoomsType> GetRoomCombination(Hot hotel, string hotelId, ref BasicAmenity RoomAmenities, ref string OtherAmenities, string meal, int SourceId)
        {
            List<RoomsType> roomCombinations = new List<RoomsType>();
            List<string> RoomTypeCode = new List<string>();
            List<string> BoardBasis = new List<string>();
            #region group rooms for roomrecombination
            List<Reg> filterRooms = new List<Reg>();
            foreach (Pax p in hotel.Res.Pax)
            {
                foreach (Hab hb in p.Hab)
                {
                    foreach (Reg r in hb.Reg)
                    {
                        Reg reg = new Reg();
                        reg.RoomName = hb.Desc;
                        reg.AdultChldCode = p.Cod;
                        reg.Lin = r.Lin;
                        reg.Esr = r.Esr;
                        reg.Div = r.Div;
                        reg.Prr = r.Prr;
                        reg.Pvp = r.Pvp;
                        reg.Nr = r.Nr;
                        reg.Cod = r.Cod;

                        // The meal argument, taken from hotelId, replaces the search's MealType
                        // here. The same substring test against mapped board names decides which
                        // rates stay.
                        if (!string.IsNullOrEmpty(meal))
                        {
                            if (meal.ToUpper().Replace("&", "AND").Contains(MapHotelBoardBasis.GetMappedBoardBasis(getMealType(r.Cod))))
                                filterRooms.Add(reg);
                        }
                        else
                            filterRooms.Add(reg);
                    }
                }
            }

            RoomStayCandidatesType[] RoomOccupancy = _searchRequest.Request.Rooms;
            // Sorted by Prr so each room's list, and therefore the product below, starts with the
            // cheapest rates.
            filterRooms = filterRooms.AsEnumerable().OrderBy(o => Convert.ToDecimal(o.Prr)).ToList();
            List<List<Reg>> SeparateRoomList = new List<List<Reg>>();
            foreach (var RoomStay in RoomOccupancy)
            {
                var sRoom = filterRooms.OrderBy(o => Convert.ToDecimal(o.Prr)).ToList().Where(y => y.AdultChldCode == RoomStay.GuestCounts[0].Count + '-' + Convert.ToInt32(RoomStay.GuestCounts.Length == 2 ? RoomStay.GuestCounts[1].Count : "0")).ToList<Reg>();
                SeparateRoomList.Add(sRoom);
            }
            // One to four rooms become Cartesian-product combinations. With more rooms each entry
            // stays a per-room list of options.
            if (RoomOccupancy.Length == 1)
            {
                var result1 = from dt1 in SeparateRoomList[0].AsEnumerable()
                              select new { dt1 };
                SeparateRoomList.Clear(); //Previous data clear
                foreach (var item in result1)
                {
                    filterRooms = new List<Reg>();
                    filterRooms.Add(item.dt1);

                    SeparateRoomList.Add(filterRooms);
                }
            }
            if (RoomOccupancy.Length == 2)
            {
                var result1 = (from dt1 in SeparateRoomList[0].AsEnumerable()
                              from dt2 in SeparateRoomList[1].AsEnumerable()
                              select new { dt1, dt2 }).ToList();
                SeparateRoomList.Clear(); //Previous data clear
                foreach (var item in result1)
                {
                    filterRooms = new List<Reg>();
                    filterRooms.Add(item.dt1);
                    filterRooms.Add(item.dt2);
                    SeparateRoomList.Add(filterRooms);
                }
            }

            if (RoomOccupancy.Length == 3)
            {
                var result1 = (from dt1 in SeparateRoomList[0].AsEnumerable()
                              from dt2 in SeparateRoomList[1].AsEnumerable()
                              from dt3 in SeparateRoomList[2].AsEnumerable()
                              select new { dt1, dt2, dt3 }).ToList();

                SeparateRoomList.Clear(); //Previous data clear

                foreach (var item in result1)
                {
                    filterRooms = new List<Reg>();
                    filterRooms.Add(item.dt1);
                    filterRooms.Add(item.dt2);
                    filterRooms.Add(item.dt3);

                    SeparateRoomList.Add(filterRooms);
                }
            }
            if (RoomOccupancy.Length == 4)
            {
                var result1 = (from RM1 in SeparateRoomList[0].AsEnumerable()
                               from RM2 in SeparateRoomList[1].AsEnumerable()
                               from RM3 in SeparateRoomList[2].AsEnumerable()
                               from RM4 in SeparateRoomList[3].AsEnumerable()
                               select new { RM1, RM2, RM3, RM4 }).ToList();
                int iSampleS = 0;  //using for sample results;
                SeparateRoomList.Clear(); //Previous data clear

                foreach (var item in result1)
                {
                    if (iSampleS < 1200)
                    {
                        filterRooms = new List<Reg>();
                        filterRooms.Add(item.RM1);
                        filterRooms.Add(item.RM2);
                        filterRooms.Add(item.RM3);
                        filterRooms.Add(item.RM4);

                        SeparateRoomList.Add(filterRooms);
                        iSampleS++;
                    }
                    else
                        break;
                }
            }
            // Distinct leaves the reference-distinct lists unchanged, and Take(200) keeps the
            // first 200 in product order, starting with the cheapest pairing.
            SeparateRoomList = SeparateRoomList.Distinct().Take(200).ToList();
            #endregion group rooms for roomrecombination
            foreach (var list in SeparateRoomList)//this is service combination
            {
                RoomsType roomtype = new RoomsType();
                // Every room type starts with status CheckRates. CheckRatesRS later attaches
                // cancellation policies to the one the client picks, matched by RoomTypeCode.
                roomtype.Status = "CheckRates";
                roomtype.CheckCNX = true;
                roomtype.CheckRatesMandatory = false;
                List<string> addedLins = new List<string>();
                foreach (Reg r in list)
                {
                    decimal price = decimal.Zero;
                    // Room names are joined with '^' in requested-room order. Readable board names
                    // from getMealType are joined with ',' when the rate has a code.
                    roomtype.RoomType = roomtype.RoomType + (string.IsNullOrEmpty(roomtype.RoomType) ? "" : "^") + r.RoomName;
                    if (!string.IsNullOrEmpty(r.Cod))
                    {
                        roomtype.BoardBasis = roomtype.BoardBasis + (string.IsNullOrEmpty(roomtype.BoardBasis) ? "" : ",") + getMealType(r.Cod);
                    }
                    // Same per-rate price rule as the search. Example: Prr 90 with no Pvp and a
                    // second Lin field of 3 gives 30 before conversion.
                    if (r.Pvp != null && Convert.ToDecimal(r.Pvp) > Convert.ToDecimal(r.Prr))
                        price += Convert.ToDecimal(r.Pvp) / Convert.ToInt32(r.Lin[0].Split('#')[1]);
                    else
                        price += Convert.ToDecimal(r.Prr) / Convert.ToInt32(r.Lin[0].Split('#')[1]);
                    // Each line code is added once per combination, so two rooms sharing a line
                    // code contribute it to RoomTypeCode only once.
                    foreach (string lin in r.Lin)
                    {
                        List<string> sameLins = addedLins.Where(x => x == lin).ToList();
                        if (sameLins.Count == 0)
                        {
                            addedLins.Add(lin);
                            roomtype.RoomTypeCode = roomtype.RoomTypeCode + (!string.IsNullOrEmpty(roomtype.RoomTypeCode) ? "^" : "") + lin;
                        }
                    }
                    // Converted and rounded per rate before summing, as in GetSearchRS.
                    roomtype.TotalPrice += Math.Round(price * ConversionRate, 2);
                }
                // Final form: line codes joined by '^', then '|', the source id, '|' and GetInfo's
                // encoded total and currency. Example: lines L1^L2 for source 5 become "L1^L2|5|"
                // followed by the encoded text. CheckRatesRQ and GetBookingRQ drop the last two
                // '|' parts to recover the lines. The whole string is the key used to find this
                // room type again in the saved room list.
                roomtype.RoomTypeCode = roomtype.RoomTypeCode + "|" + SourceId.ToString() + "|" + GetInfo(roomtype.TotalPrice.ToString(), filterRooms[0].Div);
                // Inside this loop at least one room was requested, since otherwise no combination
                // exists, so this block runs for every combination.
                if (_searchRequest.Request.Rooms.Count() >= 1)
                {
                    RoomTypeCode = roomtype.RoomType.Split('^').ToList();
                    BoardBasis = roomtype.BoardBasis.Split(',').ToList();
                    // FilterMealType is set only when every board name in the combination contains
                    // the first one, so all rooms share a single board.
                    if (BoardBasis.All(x => x.Contains(roomtype.BoardBasis.Split(',')[0])))//filter with only singleboard type
                    {
                        roomtype.FilterMealType = MapHotelBoardBasis.GetMappedBoardBasis(roomtype.BoardBasis.Split(',')[0].ToUpper());
                    }
                    // RoomType and BoardBasis are replaced by the result of
                    // HotelRoomsInfo.GetHotelRoomInfo on the split lists, after RoomTypeCode has
                    // already been fixed.
                    roomtype.RoomType = HotelRoomsInfo.GetHotelRoomInfo(RoomTypeCode);
                    roomtype.BoardBasis = HotelRoomsInfo.GetHotelRoomInfo(BoardBasis);
                }
                roomtype.RoomAmenities = RoomAmenities;
                roomtype.OtherFacilities = OtherAmenities;
                roomCombinations.Add(roomtype);
            }
            return roomCombinations;
        }
        #endregion Room Search RS
        /// <summary>
        /// Sends two requests for the chosen room type. The first, with tipo 24, has its response
        /// saved only. The second, with tipo 144, has its response saved under CheckRates_RS and
        /// parsed into cancellation policies. Returns the serialised CheckRatesRS, or an empty
        /// string when credentials are missing or that second call fails.
        /// </summary>
        public string CheckRates(CheckRatesRQ CheckRatesRequest)
        {
            string checkRatesRS = string.Empty;
            string prebookingRS = string.Empty;
            // traceid is set before credentials are checked, so even a credentials failure is
            // logged under this request's id.
            traceid = CheckRatesRequest.TraceId;
            try
            {
                if (getCredentials(CheckRatesRequest.AgentSupplierMapping))
                {
                    string checkRatesRQ = string.Empty;
                    try
                    {
                        StringBuilder pPreBook = new StringBuilder();
                        string CommonPB = string.Empty;
                        pPreBook.Append("<peticion>");
                        pPreBook.Append("<nombre>Observaciones hoteles</nombre>");
                        pPreBook.Append("<agencia>Agencia Prueba</agencia>");
                        pPreBook.Append("<tipo>24</tipo>");
                        pPreBook.Append("<parametros>");
                        string RoomCodes = string.Empty;
                        // Keeps every '|' segment except the last two (source id and encoded info)
                        // and rejoins them with '|', so a line code containing '|' survives.
                        // Example: "A^B|5|X" yields "A^B".
                        for (int h = 0; h < CheckRatesRequest.Accommodation.RoomTypeCode.Split('|').Length; h++)
                        {
                            if (h < CheckRatesRequest.Accommodation.RoomTypeCode.Split('|').Length - 2)
                                RoomCodes = RoomCodes + (!(string.IsNullOrEmpty(RoomCodes)) ? "|" : "") + CheckRatesRequest.Accommodation.RoomTypeCode.Split('|')[h];
                        }
                        // Each '^'-separated line code becomes its own escaped lin element, so
                        // "A^B" gives two elements.
                        for (int r = 0; r < RoomCodes.Split('^').Length; r++)
                            pPreBook.Append("<lin>" + SecurityElement.Escape(RoomCodes.Split('^')[r]) + "</lin>");
                        pPreBook.Append("</parametros>");
                        pPreBook.Append("</peticion>");
                        if (GetSupplierRS(pPreBook.ToString(), HotelActionURL, ref CommonPB))
                        {
                            Audit.SaveXml("Restel/Certification/Scenario4/Request24.xml", pPreBook.ToString(), string.Empty);
                            Audit.SaveXml("Restel/Certification/Scenario4/Response24.xml", CommonPB, string.Empty);
                        }
                        // Built even when the tipo 24 call failed; that call's result does not
                        // affect the outcome.
                        checkRatesRQ = CheckRatesRQ(CheckRatesRequest);
                        Audit.SaveXml("Restel/Booking/CheckRates_RQ_" + traceid, checkRatesRQ, "");
                    }
                    catch (Exception ex)
                    {
                        Audit.Add(traceid, EventType.CheckRate.ToString(), "error while generating book request: Exception - " + ex.Message, ex.ToString(), "Restel", false, string.Empty, string.Empty, 0, 0);
                    }
                    if (GetSupplierRS(checkRatesRQ, HotelActionURL, ref prebookingRS))
                    {
                        try
                        {
                            Audit.SaveXml("Restel/Certification/Scenario4/Request144.xml", checkRatesRQ, string.Empty);
                            Audit.SaveXml("Restel/Certification/Scenario4/Response144.xml", prebookingRS, string.Empty);
                            // GetBookingRQ loads this saved response as XML before building
                            // anything, so Book with this trace id needs this step to have
                            // succeeded.
                            Audit.SaveXml("Restel/Booking/CheckRates_RS_" + traceid, prebookingRS, "");
                            // CheckRatesRS also writes the resulting policies into the room list
                            // saved by Price.
                            checkRatesRS = CheckRatesRS(prebookingRS, CheckRatesRequest);
                            Audit.Add(traceid, EventType.CheckRate.ToString(), "successfully done supplier prebooking", string.Empty, "Restel", true, checkRatesRQ, prebookingRS, 0, 0);
                        }
                        catch (Exception ex)
                        {
                            Audit.Add(traceid, EventType.CheckRate.ToString(), "exception while parsing prebooking response: Exception - " + ex.Message, ex.ToString(), "Restel", false, checkRatesRQ, string.Empty, 0, 0);
                        }
                    }
                    else
                        Audit.Add(traceid, EventType.CheckRate.ToString(), "exception while supplier booking interation", string.Empty, "Restel", false, checkRatesRQ, prebookingRS, 0, 0);
                }
                else
                    Audit.Add(traceid, EventType.CheckRate.ToString(), "Credentials Not Found", string.Empty, "Restel", false, string.Empty, string.Empty, 0, 0);
            }
            catch(Exception ex)
            {
                // On an unexpected error the partial or empty prebookingRS is still parsed, so the
                // caller gets either a serialised CheckRatesRS or the error message text.
                checkRatesRS = CheckRatesRS(prebookingRS, CheckRatesRequest);
                Audit.Add(traceid, EventType.CheckRate.ToString(), ex.Message, ex.ToString(), "Restel", false, string.Empty, string.Empty, 0, 0);
            }
            return checkRatesRS;
        }
        /// <summary>
        /// Builds the tipo 144 request from the same line codes CheckRates extracts, by dropping
        /// the last two '|' segments of RoomTypeCode.
        /// </summary>
        private string CheckRatesRQ(CheckRatesRQ CheckRequest)
        {
            StringBuilder pPreBook = new StringBuilder();
            pPreBook.Append("<peticion>");
            pPreBook.Append("<tipo>144</tipo>");
            pPreBook.Append("<nombre>Servicio de gastos de cancelación antes de confirmar</nombre>");
            pPreBook.Append("<agencia>Agencia prueba</agencia>");
            pPreBook.Append("<parametros>");
            pPreBook.Append("<datos_reserva>");

            string RoomCodes = string.Empty;
            for (int h = 0; h < CheckRequest.Accommodation.RoomTypeCode.Split('|').Length; h++)
            {
                if (h < CheckRequest.Accommodation.RoomTypeCode.Split('|').Length - 2)
                    RoomCodes = RoomCodes + (!(string.IsNullOrEmpty(RoomCodes)) ? "|" : "") + CheckRequest.Accommodation.RoomTypeCode.Split('|')[h];
            }
            for (int r = 0; r < RoomCodes.Split('^').Length; r++)
                pPreBook.Append("<lin>" + SecurityElement.Escape(RoomCodes.Split('^')[r]) + "</lin>");
            pPreBook.Append("<idioma>2</idioma>");
            pPreBook.Append("</datos_reserva>");
            pPreBook.Append("</parametros>");
            pPreBook.Append("</peticion>");
            return pPreBook.ToString();
        }
        /// <summary>
        /// Turns the tipo 144 response into cancellation penalties and stores them on the matching
        /// room type in the saved room list. Returns the serialised CheckRatesRS. Status becomes
        /// Success only when the penalties were built.
        /// </summary>
        private string CheckRatesRS(string PreBookingRS, CheckRatesRQ CheckRatesRequest)
        {
            string Response = string.Empty;
            try
            {
                if (CheckRatesRequest.GeneralInfo.RequestedCurrency != "GBP")
                {
                    // A missing GBP entry throws here, and the outer catch returns the message
                    // text instead of XML.
                    ConversionRate = CheckRatesRequest.CurrencyConversion.Where(x => x.FromCurrency == "GBP").FirstOrDefault().CurrentConversionFactor;
                }
                SerializeDeserialize<Respuesta> sd = new SerializeDeserialize<Respuesta>();
                Respuesta pmReservasRS = sd.DeserializeData(PreBookingRS.Replace("<?xml version=\"1.0\"?>", ""));
                CheckRatesRS checkRatesRS = new CheckRatesRS();
                checkRatesRS.TraceId = traceid;
                // Stays Fail when the response cannot be deserialised into a non-null result.
                checkRatesRS.Status = HotelBookingStatus.Fail;

                string PLCotz = string.Empty;
                if (pmReservasRS != null )
                {
                    try
                    {
                        CancelPenaltiesType cancelPenalties = new CancelPenaltiesType();
                        List<CancelPenaltyType> lstCancel = new List<CancelPenaltyType>();
                        // A missing PoliticaCanc list throws into the catch below, which puts the
                        // exception message into Status.
                        if (pmReservasRS != null && pmReservasRS.Parametros.PoliticaCanc.Count > 0)
                        {
                            int i = 0;
                            foreach (PoliticaCanc cPenalty in pmReservasRS.Parametros.PoliticaCanc)
                            {
                                CancelPenaltyType cancelPenalty = new CancelPenaltyType();

                                cancelPenalty.AmountPercent = new AmountPercentType();
                                // Percentages may use a decimal comma, so ',' becomes '.' before
                                // parsing. Under a culture whose separator is '.', "12,5" reads as
                                // 12.5.
                                if (!string.IsNullOrEmpty(cPenalty.EstComGasto) && Convert.ToDecimal((cPenalty.EstComGasto).Replace(",", ".")) > 0)
                                {
                                    cancelPenalty.AmountPercent.BasisType = AmountPercentTypeBasisType.DEFAULT;
                                    cancelPenalty.AmountPercent.Percent = Convert.ToDecimal((cPenalty.EstComGasto).Replace(",", "."));
                                }
                                // A positive night count overrides the basis type set from the
                                // percentage. A rule with both is sent as night-based while still
                                // carrying the percent.
                                if (!string.IsNullOrEmpty(cPenalty.NochesGasto) && Convert.ToInt32(cPenalty.NochesGasto) > 0)
                                {
                                    cancelPenalty.AmountPercent.BasisType = AmountPercentTypeBasisType.NIGHTS;
                                    cancelPenalty.AmountPercent.NmbrOfNights = Convert.ToInt32((cPenalty.NochesGasto).Replace(",", "."));
                                }
                                // Fecha is split on '/' and rejoined unchanged, then parsed with
                                // the current culture's date rules.
                                cancelPenalty.End = Convert.ToDateTime(cPenalty.Fecha.Split('/')[0] + "/" + cPenalty.Fecha.Split('/')[1] + "/" + cPenalty.Fecha.Split('/')[2]);
                                // Start is DiasAntelacion days before Fecha, then moved back by
                                // the agent's PrePaymentDeadline, but never earlier than today.
                                cancelPenalty.Start = Convert.ToDateTime(cPenalty.Fecha.Split('/')[0] + "/" + cPenalty.Fecha.Split('/')[1] + "/" + cPenalty.Fecha.Split('/')[2]).AddDays(-cPenalty.DiasAntelacion);
                                cancelPenalty.Start = ((cancelPenalty.Start.AddDays(-(CheckRatesRequest.Agent.PrePaymentDeadline))) > (DateTime.Now.Date) ? (cancelPenalty.Start.AddDays(-(CheckRatesRequest.Agent.PrePaymentDeadline))) : DateTime.Now.Date);
                                // End becomes Fecha moved back by the same deadline, also floored
                                // at today. Example counted from today: Fecha in 10 days,
                                // DiasAntelacion 3 and a deadline of 2 give a Start in 5 days and
                                // an End in 8 days.
                                cancelPenalty.End = (string.IsNullOrEmpty(cancelPenalty.End.ToString()) ? (CheckRatesRequest.StayDateRange.Start.AddDays(-(CheckRatesRequest.Agent.PrePaymentDeadline))) : (cancelPenalty.End.Date.AddDays(-(CheckRatesRequest.Agent.PrePaymentDeadline)) < DateTime.Now.Date ? DateTime.Now.Date : (cancelPenalty.End.Date.AddDays(-(CheckRatesRequest.Agent.PrePaymentDeadline)))));
                                // The last policy starts one day later and ends at the stay's
                                // start date, so the final penalty runs up to arrival.
                                if (pmReservasRS.Parametros.PoliticaCanc.Count == (i + 1))
                                {
                                    cancelPenalty.Start = cancelPenalty.Start.AddDays(1);
                                    cancelPenalty.End = CheckRatesRequest.StayDateRange.Start;
                                }
                                i++;
                                lstCancel.Add(cancelPenalty);
                            }
                            cancelPenalties.CancelPenalties = lstCancel.ToArray();
                        }
                        else
                        {
                            // With no policies, a single 100 percent penalty from today until the
                            // stay starts is used.
                            CancelPenaltyType cancelPenalty = new CancelPenaltyType();
                            cancelPenalty.AmountPercent = new AmountPercentType();
                            cancelPenalty.AmountPercent.BasisType = AmountPercentTypeBasisType.DEFAULT;
                            cancelPenalty.AmountPercent.Percent = 100;
                            cancelPenalty.End = CheckRatesRequest.StayDateRange.Start;
                            cancelPenalty.Start = DateTime.Now.Date;
                            lstCancel.Add(cancelPenalty);
                            cancelPenalties.CancelPenalties = lstCancel.ToArray();
                        }
                        checkRatesRS.CancelPolicies = cancelPenalties;
                        //Update Response cancelpolicy
                        try
                        {
                            // Reads the room list Price saved for this trace id. If it cannot be
                            // read or deserialised, the exception is logged and Success is still
                            // set below.
                            string strHotelRooms = Audit.FetchHotelXml("Rooms/ParseRS_" + CheckRatesRequest.TraceId + "_" + HotelSource.Rest.ToString(), "");
                            HotelRoomRS hotelRoom = strHotelRooms.Deserialize<HotelRoomRS>();
                            for (int r = 0; r < hotelRoom.RoomTypes.Count(); r++)
                            {
                                // RoomTypeCode must match exactly, including its encoded segment,
                                // for the policies to be stored. GetBookingRS later copies them
                                // from here.
                                if (CheckRatesRequest.Accommodation.RoomTypeCode == hotelRoom.RoomTypes[r].RoomTypeCode)
                                {
                                    hotelRoom.RoomTypes[r].CancelPolicies = cancelPenalties;

                                    if (PLCotz != EncryptDecryptData.Decode(CheckRatesRequest.Accommodation.RoomTypeCode.Split('|')[CheckRatesRequest.Accommodation.RoomTypeCode.Split('|').Length - 1]).Split('|')[0])
                                    {
                                    }
                                    break;
                                }
                            }
                            // Any UTF-16 declaration from serialisation is stripped before the
                            // updated room list replaces the saved one.
                            Audit.SaveXml("Rooms/ParseRS_" + traceid + "_" + HotelSource.Rest.ToString(), hotelRoom.Serialize<HotelRoomRS>().Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", ""), "");
                        }
                        catch (Exception ex)
                        {
                            Audit.Add(traceid, EventType.CheckRate.ToString(), ex.Message, ex.ToString(), "Restel", false, string.Empty, string.Empty, 0, 0);
                        }
                        // Set even when updating the saved room list failed; the policies are
                        // still returned in this response.
                        checkRatesRS.Status = HotelBookingStatus.Success;
                    }
                    catch (Exception ex)
                    {
                        checkRatesRS.Status = ex.Message;
                        Audit.Add(traceid, EventType.CheckRate.ToString(), ex.Message, ex.ToString(), "Restel", false, string.Empty, string.Empty, 0, 0);
                    }
                }
                Response = checkRatesRS.Serialize<CheckRatesRS>();
            }
            catch(Exception ex)
            {
                // Returns the exception message itself, not XML, when the conversion lookup or
                // serialisation fails.
                Response = ex.Message;
                Audit.Add(traceid, EventType.CheckRate.ToString(), ex.Message, ex.ToString(), "Restel", false, string.Empty, string.Empty, 0, 0);
            }
            return Response;
        }

        /// <summary>
        /// Builds the booking through GetBookingRQ, which itself sends the tipo 202 request and
        /// returns a confirm request only when the prices agree. That confirm request is sent only
        /// when the IsBookingLive app setting is "1". Returns the serialised HotelBookRS, or an
        /// empty string when any step fails.
        /// </summary>
        public string Book(HotelBookRQ BookRequest)
        {
            string bookingResponse = string.Empty;
            string bookingRS = string.Empty;
            traceid = BookRequest.TraceId;
            bool status = false;
            if (getCredentials(BookRequest.AgentSupplierMapping))
            {
                string bookingRQ = string.Empty;
                
                try
                {
                    // Building the request also performs the pre-booking call. An exception here
                    // leaves bookingRQ empty, so nothing is confirmed.
                    bookingRQ = GetBookingRQ(BookRequest);
                    Audit.SaveXml("Restel/Booking/RQ_" + traceid, bookingRQ, string.Empty);
                }
                catch (Exception ex)
                {
                    Audit.HotelBookingLog(traceid, EventType.Book.ToString(), "Restel Book:- error while generating book request: Exception- " + ex.Message, "", "", false);
                }
                // Three gates: a confirm request was produced, live booking is switched on, and
                // the supplier answered.
                if (!string.IsNullOrEmpty(bookingRQ) && ConfigurationManager.AppSettings["IsBookingLive"]=="1" && GetSupplierRS(bookingRQ, HotelActionURL, ref bookingRS))
                {
                    try
                    {
                        Audit.SaveXml("Restel/Certification/Scenario4/Request3.xml", bookingRQ, string.Empty);
                        Audit.SaveXml("Restel/Certification/Scenario4/Response3.xml", bookingRS, string.Empty);
                        bookingResponse = GetBookingRS(bookingRS, BookRequest, ref status);
                        // Stored whether status is true or false, along with the raw and
                        // serialised forms of both request and response.
                        Audit.InsertBookingDetail(BookRequest.FileBookingId, BookRequest.TraceId, "Restel", BookRequest.Agent.UserName, status.ToString(), bookingRQ, bookingRS, BookRequest.Serialize(), bookingResponse, "Restel");
                    }
                    catch (Exception ex)
                    {
                        Audit.HotelBookingLog(traceid, EventType.Book.ToString(), "exception while parsing booking response: Exception - " + ex.Message, ex.ToString() + " | Request:-" + bookingRQ, "Restel", false);
                    }
                }
                else
                {
                    Audit.HotelBookingLog(traceid, EventType.Book.ToString(), "exception while supplier booking interation", "Request:-" + bookingRQ + " Response:-" + bookingRS, "Restel", false);
                }
                // Saved even when the call was skipped, in which case the entry is empty.
                Audit.SaveXml("Restel/Booking/RS_" + traceid, bookingRS, "");
            }
            else
                Audit.HotelBookingLog(traceid, EventType.Book.ToString(), "Credentials Not Found", "", "Restel", false);

            return bookingResponse;
            
        }
        /// <summary>
        /// Reads the confirm response into a HotelBookRS. SupplierRef joins localizador and
        /// localizador_corto with '^', contact details come from observaciones/collects/collect,
        /// and cancellation policies come from the room list updated by CheckRatesRS. Status and
        /// the ref flag become success only when all of this runs without an exception.
        /// </summary>
        private string GetBookingRS(string BookingRS, HotelBookRQ BookingRQ, ref bool status)
        {
            string bookingResponse = string.Empty;
            try
            {
                SerializeDeserialize<Respuesta> sd = new SerializeDeserialize<Respuesta>();
                Respuesta result = sd.DeserializeData(BookingRS.Replace("<?xml version=\"1.0\"?>", ""));
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                if (!string.IsNullOrEmpty(BookingRS))
                    doc.LoadXml(BookingRS);
                HotelBookRS booking = new HotelBookRS();
                XmlNode xroot = doc.SelectSingleNode("respuesta");
                booking.FileBookingId = BookingRQ.FileBookingId;
                // Fail unless every step in the inner try completes.
                booking.Status = HotelBookingStatus.Fail;
                if ((result) != null)
                {
                    try
                    {
                        // CancelBookingRQRS splits this value on '^' to get both locators back, so
                        // the long one must come first.
                        booking.SupplierRef = xroot.SelectSingleNode("parametros/localizador").InnerText + "^" + xroot.SelectSingleNode("parametros/localizador_corto").InnerText;
                        StringBuilder pHotelSearch = new StringBuilder();
                        string cancelPolicyRS = string.Empty;
                        pHotelSearch.Append("<peticion>");
                        pHotelSearch.Append("<tipo>142</tipo>");
                        pHotelSearch.Append("<nombre>Servicio de gastos de cancelación de reserva confirmada</nombre>");
                        pHotelSearch.Append("<parametros>");
                        // The tipo 142 request uses the third '^' segment of _Branch and the long
                        // locator. Its answer is only saved and does not change the booking
                        // result.
                        pHotelSearch.Append("<usuario>" + _Branch.Split('^')[2] + "</usuario>");
                        pHotelSearch.Append("<localizador>" + xroot.SelectSingleNode("parametros/localizador").InnerText + "</localizador>");
                        pHotelSearch.Append("<idioma>2</idioma>");
                        pHotelSearch.Append("</parametros>");
                        pHotelSearch.Append("</peticion>");
                        if (GetSupplierRS(pHotelSearch.ToString(), HotelActionURL, ref cancelPolicyRS))
                        {
                            Audit.SaveXml("Restel/Certification/Scenario4/Request142.xml", pHotelSearch.ToString(), string.Empty);
                            Audit.SaveXml("Restel/Certification/Scenario4/Response142.xml", cancelPolicyRS, string.Empty);
                        }
                        XmlNode collect = xroot.SelectSingleNode("parametros/observaciones");
                        // Contact details are read only when the deserialised result has
                        // observaciones and the XML holds a collects/collect node. Each field is
                        // set only when its element exists.
                        if (result.Parametros.Observaciones != null)
                        {
                            if (collect != null && collect.SelectSingleNode("collects") != null)
                            {
                                collect = collect.SelectSingleNode("collects/collect");
                                if (collect != null)
                                {
                                    booking.HotelAddress = new AddressType();
                                    if (collect.SelectSingleNode("address") != null)
                                    {
                                        booking.HotelAddress.AddressLines = new string[1];
                                        booking.HotelAddress.AddressLines[0] = collect.SelectSingleNode("address").InnerText;
                                    }
                                    if (collect.SelectSingleNode("zip_code") != null)
                                        booking.HotelAddress.PostalCode = collect.SelectSingleNode("zip_code").InnerText;
                                    if (collect.SelectSingleNode("city") != null)
                                        booking.HotelAddress.CityName = collect.SelectSingleNode("city").InnerText;
                                    if (collect.SelectSingleNode("province") != null)
                                        booking.HotelAddress.Province = collect.SelectSingleNode("province").InnerText;
                                    if (collect.SelectSingleNode("country") != null)
                                        booking.HotelAddress.Country = collect.SelectSingleNode("country").InnerText;
                                    if (collect.SelectSingleNode("phone") != null)
                                        booking.PhoneNo = collect.SelectSingleNode("phone").InnerText;
                                    if (collect.SelectSingleNode("hours") != null)
                                        booking.Timings = collect.SelectSingleNode("hours").InnerText;
                                }
                            }
                        }
                        // Matched by exact RoomTypeCode, so policies are present only if
                        // CheckRates ran for this room type with the same trace id.
                        string strHotelRooms = Audit.FetchHotelXml("Rooms/ParseRS_" + traceid + "_" + HotelSource.Rest.ToString(), "");
                        HotelRoomRS hotelRoom = strHotelRooms.Deserialize<HotelRoomRS>();
                        for (int r = 0; r < hotelRoom.RoomTypes.Count(); r++)
                        {
                            if (BookingRQ.Accommodation.RoomTypeCode == hotelRoom.RoomTypes[r].RoomTypeCode)
                            {
                                booking.CancelPolicies = hotelRoom.RoomTypes[r].CancelPolicies;
                                break;
                            }
                        }
                        status = true;
                        booking.Status = HotelBookingStatus.Success;
                    }
                    catch (Exception ex)
                    {
                        Audit.HotelBookingLog(traceid, EventType.Book.ToString(), ex.Message, ex.ToString(), "Restel", false);
                    }
                }
                // Serialised whenever no outer exception occurred, so a failed parse still returns
                // a HotelBookRS with Status Fail.
                bookingResponse = booking.Serialize<HotelBookRS>();
            }
            catch (Exception ex)
            {
                Audit.HotelBookingLog(traceid, EventType.Book.ToString(), ex.Message, ex.ToString(), "Restel", false);
            }
            return bookingResponse;
        }
        /// <summary>
        /// Returns the confirm request for Book, or an empty string when the pre-booking call fails
        /// or its total differs from the stored room price. It first loads the saved CheckRates
        /// response, then sends the tipo 202 request with hotel code, line codes and guests, then
        /// compares totals.
        /// </summary>
        private string GetBookingRQ(HotelBookRQ BookRequest)
        {
            if (BookRequest.GeneralInfo.RequestedCurrency != "GBP")
            {
                // Same GBP conversion rule as the search; the rate is used in the price comparison
                // below.
                ConversionRate = BookRequest.CurrencyConversion.Where(x => x.FromCurrency == "GBP").FirstOrDefault().CurrentConversionFactor;
            }
            XmlDocument checkRatesRS = new XmlDocument();
            checkRatesRS.XmlResolver = null;
            // LoadXml throws when nothing well-formed was saved for this trace id. That aborts the
            // booking before any request is sent.
            checkRatesRS.LoadXml(Audit.FetchHotelXml("Restel/Booking/CheckRates_RS_" + traceid,""));
            StringBuilder pHotelSearch = new StringBuilder();
            pHotelSearch.Append("<peticion>");
            pHotelSearch.Append("<tipo>202</tipo>");
            pHotelSearch.Append("<nombre>Reseva compactada</nombre>");
            pHotelSearch.Append("<agencia>RESTEL PRUEBAS</agencia>");
            pHotelSearch.Append("<parametros>");
            // HotelId has the '|code' form, so index 1 is the supplier hotel code.
            pHotelSearch.Append("<codigo_hotel>" + SecurityElement.Escape(BookRequest.Accommodation.HotelId.Split('|')[1]) + "</codigo_hotel>");
            pHotelSearch.Append("<nombre_cliente>TEST</nombre_cliente>");
            pHotelSearch.Append("<observaciones></observaciones>");
            pHotelSearch.Append("<num_mensaje></num_mensaje>");
            pHotelSearch.Append("<num_expediente></num_expediente>");
            pHotelSearch.Append("<forma_pago>25</forma_pago>");
            pHotelSearch.Append("<res>");

            string RoomCodes = string.Empty;
            // Line codes are recovered exactly as in CheckRatesRQ, by dropping the last two '|'
            // segments.
            for (int h = 0; h < BookRequest.Accommodation.RoomTypeCode.Split('|').Length; h++)
            {
                if (h < BookRequest.Accommodation.RoomTypeCode.Split('|').Length - 2)
                    RoomCodes = RoomCodes + (!string.IsNullOrEmpty(RoomCodes) ? "|" : "") + BookRequest.Accommodation.RoomTypeCode.Split('|')[h];
            }
            for (int r = 0; r < RoomCodes.Split('^').Length; r++)
                pHotelSearch.Append("<lin>" + SecurityElement.Escape(RoomCodes.Split('^')[r]) + "</lin>");
            pHotelSearch.Append("</res>");
            pHotelSearch.Append("<comprimido>2</comprimido>");
            pHotelSearch.Append("<contacto_checkin>TEST TEST TEST</contacto_checkin>");
            pHotelSearch.Append("<telf_mail_contacto>666555444</telf_mail_contacto>");
            pHotelSearch.Append("<paxes>");
            // Adults are sent with a fixed title and age and their escaped names. Children are
            // added only when Childs is set and TotalChild is positive, each with its own title
            // and age.
            for (int room = 0; room < BookRequest.Rooms.Length; room++)
            {
                for (int adult = 0; adult < BookRequest.Rooms[room].Adults.Length; adult++)
                {
                    pHotelSearch.Append("<pax>");
                    pHotelSearch.Append("<titulo>Sr</titulo>");//Sr, Sra, Sdta => title codes
                    pHotelSearch.Append("<nombrePax>" + SecurityElement.Escape(BookRequest.Rooms[room].Adults[adult].FirstName) + "</nombrePax>");
                    pHotelSearch.Append("<apellidos>" + SecurityElement.Escape(BookRequest.Rooms[room].Adults[adult].LastName) + "</apellidos>");
                    pHotelSearch.Append("<edad>40</edad>");
                    pHotelSearch.Append("</pax>");
                }
                if (BookRequest.Rooms[room].Childs != null && BookRequest.Rooms[room].TotalChild > 0)
                {
                    for (int child = 0; child < BookRequest.Rooms[room].Childs.Length; child++)
                    {
                        pHotelSearch.Append("<pax>");
                        pHotelSearch.Append("<titulo>" + SecurityElement.Escape(BookRequest.Rooms[room].Childs[child].Title) + "</titulo>");
                        pHotelSearch.Append("<nombrePax>" + SecurityElement.Escape(BookRequest.Rooms[room].Childs[child].FirstName) + "</nombrePax>");
                        pHotelSearch.Append("<apellidos>" + SecurityElement.Escape(BookRequest.Rooms[room].Childs[child].LastName) + "</apellidos>");
                        pHotelSearch.Append("<edad>" + BookRequest.Rooms[room].Childs[child].Age + "</edad>");
                        pHotelSearch.Append("</pax>");
                    }
                }
            }
            pHotelSearch.Append("</paxes>");
            pHotelSearch.Append("</parametros>");
            pHotelSearch.Append("</peticion>");
            string preBookRS = string.Empty;
            string confirmRQ = string.Empty;
            // The pre-booking is posted here, during request building; Book only sends the
            // confirmation built below.
            if (GetSupplierRS(pHotelSearch.ToString(), HotelActionURL, ref preBookRS))
            {
                Audit.SaveXml("Restel/Booking/PreBook_RQ_" + traceid, pHotelSearch.ToString(), string.Empty);
                Audit.SaveXml("Restel/Booking/PreBook_RS_" + traceid, preBookRS, string.Empty);
                SerializeDeserialize<Respuesta> sd = new SerializeDeserialize<Respuesta>();
                Respuesta preBookResult = sd.DeserializeData(preBookRS.Replace("<?xml version=\"1.0\"?>", ""));
                string strHotelRooms = Audit.FetchHotelXml("Rooms/ParseRS_" + traceid + "_" + HotelSource.Rest.ToString(), "");
                HotelRoomRS hotelRoom = strHotelRooms.Deserialize<HotelRoomRS>();
                for (int r = 0; r < hotelRoom.RoomTypes.Count(); r++)
                {
                    if (BookRequest.Accommodation.RoomTypeCode == hotelRoom.RoomTypes[r].RoomTypeCode)
                    {
                        // Both sides are rounded to whole units with Math.Round's default banker's
                        // rounding. Example: a stored 150.40 and a supplier total of 120.30 at
                        // rate 1.25 (150.375) both round to 150 and match. A mismatch leaves
                        // confirmRQ empty.
                        if (Math.Round(hotelRoom.RoomTypes[r].TotalPrice) == Math.Round(Convert.ToDecimal(preBookResult.Parametros.ImporteTotalReserva) * ConversionRate))
                        {
                            pHotelSearch.Clear();
                            pHotelSearch.Append("<peticion>");
                            pHotelSearch.Append("<nombre>Servicio de confirmación/denegación de la reserva</nombre>");
                            pHotelSearch.Append("<agencia>Agencia prueba</agencia>");
                            pHotelSearch.Append("<tipo>3</tipo>");
                            pHotelSearch.Append("<parametros>");
                            // The locator from the pre-booking response identifies what is being
                            // confirmed.
                            pHotelSearch.Append("<localizador>" + preBookResult.Parametros.NLocalizador + "</localizador>");
                            pHotelSearch.Append("<accion>AE</accion>");
                            pHotelSearch.Append("</parametros>");
                            pHotelSearch.Append("</peticion>");
                            confirmRQ = pHotelSearch.ToString();
                        }
                        // Only the first room type with the matching code is checked.
                        break;
                    }
                }
            }
            return confirmRQ;
        }
        /// <summary>
        /// Cancels a confirmed booking using the two locators stored in SupplierRef as long^short.
        /// Returns the serialised HotelCancelRQRS, an empty string when credentials are missing,
        /// the supplier call fails or parsing throws, or the exception message on other errors.
        /// </summary>
        public string CancelBookingRQRS(HotelCancelRQRS CancelRequest)
        {
            string cancelHotelRS = string.Empty;
            string cancelHotel = string.Empty;
            traceid = CancelRequest.TraceId;
            try
            {
                if (getCredentials(CancelRequest.AgentSupplierMapping))
                {
                    StringBuilder pCancelling = new StringBuilder();
                    pCancelling.Append("<peticion>");
                    pCancelling.Append("<nombre>Servicio de anulación de reserva confirmada</nombre>");
                    pCancelling.Append("<agencia>Agencia prueba</agencia>");
                    pCancelling.Append("<tipo>401</tipo>");
                    pCancelling.Append("<parametros>");
                    // A SupplierRef without '^' makes index 1 throw, and the outer catch returns
                    // the message.
                    pCancelling.Append("<localizador_largo>" + SecurityElement.Escape(CancelRequest.SupplierRef.Split('^')[0]) + "</localizador_largo>");
                    pCancelling.Append("<localizador_corto>" + SecurityElement.Escape(CancelRequest.SupplierRef.Split('^')[1]) + "</localizador_corto>");
                    pCancelling.Append("</parametros>");
                    pCancelling.Append("</peticion>");
                    Audit.SaveXml("Restel/Cancel/RQ_" + traceid, pCancelling.ToString(), "");
                    // When the call fails, nothing is logged here and cancelHotel stays empty.
                    if (GetSupplierRS(pCancelling.ToString(), HotelActionURL, ref cancelHotelRS))
                    {
                        try
                        {
                            Audit.SaveXml("Restel/Certification/Scenario4/Request401.xml", pCancelling.ToString(), string.Empty);
                            Audit.SaveXml("Restel/Certification/Scenario4/Response401.xml", cancelHotelRS, string.Empty);
                            Audit.SaveXml("Restel/Cancel/RS_" + traceid, cancelHotelRS, "");
                            XmlDocument doc = new XmlDocument();
                            doc.XmlResolver = null;
                            doc.LoadXml(cancelHotelRS);
                            HotelCancelRQRS cancelResponse = new HotelCancelRQRS();
                            XmlNode xroot = doc.SelectSingleNode("respuesta");
                            if (xroot != null)
                            {
                                // Success is recognised only by the fixed confirmation phrase
                                // inside localizador_baja, and failure by the word Error. Any
                                // other text leaves CancelStatus at its default and CancelId
                                // unset.
                                if (xroot.SelectSingleNode("parametros/localizador_baja") != null && xroot.SelectSingleNode("parametros/localizador_baja").InnerText.Contains("Su reserva ha sido anulada"))
                                {
                                    cancelResponse.CancelId = xroot.SelectSingleNode("parametros/localizador").InnerText;
                                    cancelResponse.CancelStatus = HotelBookingStatus.Success;
                                }
                                else if (xroot.SelectSingleNode("parametros/localizador_baja") != null && xroot.SelectSingleNode("parametros/localizador_baja").InnerText.Contains("Error"))
                                    cancelResponse.CancelStatus = HotelBookingStatus.Fail;
                            }
                            cancelHotel = cancelResponse.Serialize<HotelCancelRQRS>();
                        }
                        catch (Exception ex)
                        {
                            Audit.Add(traceid, EventType.Cancel.ToString(), ex.Message, ex.ToString(), "Restel", false, string.Empty, string.Empty, 0, 0);
                        }
                    }
                }
                else
                    Audit.Add(traceid, EventType.Cancel.ToString(), "Credentials Not Found", string.Empty, "Restel", false, string.Empty, string.Empty, 0, 0);
            }
            catch (Exception ex)
            {
                // Returns the exception text itself instead of XML.
                cancelHotel = ex.Message;
            }
            return cancelHotel;
        }
        /// <summary>
        /// Posts one XML request as a form to the supplier and returns the response text through
        /// pResponse. Returns false on any exception or when the response reports a check-in date
        /// before today, and true otherwise, including other supplier error responses. The
        /// parameter shadows the static field of the same name.
        /// </summary>
        bool GetSupplierRS(string pRequest, string HotelActionURL, ref string pResponse)
        {
            try
            {
                pRequest="xml="+HttpUtility.UrlEncode(pRequest);
                // Credentials come first as name=value pairs, built from the fields getCredentials
                // loaded and the first two '^' segments of _Branch.
                string credentials = "codigousu=" + _userName + "&clausu=" + _password + "&afiliacio=" + _Branch.Split('^')[0] + "&secacc=" + _Branch.Split('^')[1];
                HttpWebRequest myReq = (HttpWebRequest)WebRequest.Create(HotelActionURL);
                // The URL-encoded xml field holds only ASCII, so ASCII bytes carry it unchanged.
                // ContentLength is the exact byte count.
                byte[] paramBytes = Encoding.ASCII.GetBytes(credentials + "&" + pRequest);
                myReq.Method = "POST";
                myReq.ContentType = "application/x-www-form-urlencoded";
                myReq.ContentLength = paramBytes.Length;
                Stream newStream = myReq.GetRequestStream();
                newStream.Write(paramBytes, 0, paramBytes.Length);
                newStream.Close();
                HttpWebResponse response = (HttpWebResponse)myReq.GetResponse();
                StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("ISO-8859-1"));
                // A declaration may appear only at the start of a document. Removing it and the
                // DOCTYPE line lets callers nest several responses under one wrapper element.
                pResponse = reader.ReadToEnd().Replace("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>", "").Replace("<!DOCTYPE respuesta SYSTEM \"http://xml.hotelresb2b.com/xml/dtd/res_disponibilidad_110.dtd\">", "");
                reader.Close();
                response.Close();
                // This one supplier message counts as failure even though the HTTP call worked;
                // callers log the text through pResponse.
                if (pResponse.Contains("Check-in date cannot be earlier than the current date."))
                    return false;
            }
            catch (Exception ex)
            {
                // On failure pResponse holds the serialised error from Audit rather than supplier
                // XML, and callers save and log it as the response.
                pResponse = Core.Audit.SerializeError(ex.Message, traceid);
                return false;
            }
            return true;
        }
        private bool getCredentials(List<AgentSupplierMapping> AgentSupplierMapping)
        {
            // Fills _userName, _password and _Branch by ref for the agent mapping under the code
            // RST. Callers treat false as credentials not found.
            return Credentials.getCredentials(AgentSupplierMapping, ref _userName, ref _password, ref _Branch, traceid, "RST", false);
        }
        private static string getMealType(string code)
        {
            // Matching ignores case through ToUpper. A null code throws, unknown codes return an
            // empty string, and OB, RO and TI all map to the same label.
            switch (code.ToUpper())
            {
                case "CA":
                    return "ADDITIONAL MEAL";
                case "AM":
                    return "Bed & Breakfast and 1 day Half Board";
                case "BB":
                    return "Bed & Breakfast";
                case "FB":
                    return "Full Board";
                case "FI":
                    return "New Year Eve Dinner & Cotillion";
                case "GC":
                    return "Cancellation Fees";
                case "HB":
                    return "Half Board";
                case "HC":
                    return "Half Board (Dinner)";
                case "JB":
                    return "ALL INCLUSIVE W/O ALCOHOL";
                case "NS":
                    return "NO SHOW";
                case "OB":
                    return "Only Bed";
                case "RO":
                    return "Only Bed";
                case "TI":
                    return "Only Bed";
                default:
                    return string.Empty;
            }
        }
        private string GetInfo(string total, string currency)
        {
            // Example: a total of 150.40 and currency EUR encode the text
            // 150.40|EUR|supplierdeadline. The result becomes the last '|' segment of
            // RoomTypeCode.
            string policyCode = total + '|' + currency + "|supplierdeadline";
            return EncryptDecryptData.Encode(policyCode);
        }

        /// <summary>
        /// Overwrites FileBookingId with "1" and BookingId with "2" on the passed object and
        /// returns "1".
        /// </summary>
        private string get(test BookRequest)
        {
            BookRequest.FileBookingId = "1";
            BookRequest.BookingId = "2";
            return BookRequest.FileBookingId;
        }
        #endregion Private Method
    }
}
