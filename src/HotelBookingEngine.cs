/*
 * The booking engine's requests, replies and the IHotel contract that a supplier adapter such as
 * Restel implements. Plain classes with public properties, so that XmlSerializer reads and writes
 * them; only the members that the adapter uses.
 */
using System;
using System.Collections.Generic;

namespace HotelBookingEngine
{
    /// <summary>
    /// Program creates a Restel through this contract and calls one method per run, chosen by its
    /// first argument, with a request that XmlSerializer reads from the request file; it prints
    /// each string result as it is returned.
    /// </summary>
    public interface IHotel
    {
        /// <summary>
        /// The reply is passed by ref and filled in place: Program creates its HotelStays list and
        /// its Filter before the call and serializes the reply afterwards, so an implementation
        /// gets non-null containers from that caller.
        /// </summary>
        void Search(HotelSearchRQ pSearchRequest, ref HotelSearchRS response);
        /// <summary>
        /// Program takes HotelId from the third command-line argument, so running price without one
        /// throws IndexOutOfRangeException before this method is reached.
        /// </summary>
        string Price(HotelSearchRQ pSearchRequest, string HotelId);
        string CheckRates(CheckRatesRQ CheckRatesRequest);
        string Book(HotelBookRQ BookRequest);
        string CancelBookingRQRS(HotelCancelRQRS CancelRequest);
    }

    /// <summary>
    /// These are const, so each calling assembly copies the strings at build time; after a value
    /// changes, the callers must be rebuilt as well.
    /// </summary>
    public static class HotelBookingStatus
    {
        public const string Success = "Success";
        public const string Fail = "Fail";
    }

    /// <summary>
    /// XmlSerializer and ToString both give a member's name, such as "CheckRate", not its number.
    /// </summary>
    public enum EventType
    {
        Search,
        PriceRoom,
        CheckRate,
        Book,
        Cancel
    }

    /// <summary>
    /// The explicit 34 shows only where the member is cast to int; XmlSerializer writes the name
    /// "Rest".
    /// </summary>
    public enum HotelSource
    {
        Rest = 34
    }

    /// <summary>
    /// The agent's account at one supplier. For Restel, Branch holds afiliacion^secacc^usuario.
    /// </summary>
    public class AgentSupplierMapping
    {
        /// <summary>
        /// Credentials.getCredentials takes the first mapping whose SupplierCode equals the
        /// requested code exactly, case included, so a later mapping with the same code is never
        /// read; a null list or no match makes it return false.
        /// </summary>
        public string SupplierCode { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Branch { get; set; }
    }

    public class GeneralInfoType
    {
        public string RequestedCurrency { get; set; }
    }

    public class CurrencyConversionType
    {
        public string FromCurrency { get; set; }
        /// <summary>
        /// A missing element leaves the default 0, because XmlSerializer sets only the properties
        /// whose elements it finds.
        /// </summary>
        public decimal CurrentConversionFactor { get; set; }
    }

    public class StayDateRangeType
    {
        /// <summary>
        /// These are not nullable, so a missing Start or End deserializes as DateTime.MinValue
        /// rather than null.
        /// </summary>
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }

    public class HotelCityType
    {
        /// <summary>
        /// HotelProperty.GetCityInfo copies RestelCode into a HotelRoomRS's CityName only when that
        /// name is null or empty, so a city name the reply already holds is kept.
        /// </summary>
        public string RestelCode { get; set; }
        public string GTCityId { get; set; }
        public string CountryCode { get; set; }
    }

    /// <summary>
    /// PaxCode "10" counts adults and "8" children; Age holds the children's ages.
    /// </summary>
    public class GuestCountType
    {
        public string PaxCode { get; set; }
        /// <summary>
        /// Count and Age are text, so XmlSerializer accepts any content here, and the code that
        /// reads them must turn them into numbers.
        /// </summary>
        public string Count { get; set; }
        public string Age { get; set; }
    }

    public class RoomStayCandidatesType
    {
        /// <summary>
        /// In XML this is a GuestCounts element holding one GuestCountType element per entry, which
        /// is XmlSerializer's default naming for arrays of a class.
        /// </summary>
        public GuestCountType[] GuestCounts { get; set; }
    }

    public class Request
    {
        public string MealType { get; set; }
        public HotelCityType HotelCity { get; set; }
        public StayDateRangeType StayDateRange { get; set; }
        /// <summary>
        /// This holds one RoomStayCandidatesType per room requested, with the same layout in XML: a
        /// wrapper element, then one element per room named after the type.
        /// </summary>
        public RoomStayCandidatesType[] Rooms { get; set; }
    }

    public class HotelSearchRQ
    {
        /// <summary>
        /// Audit's files join the jobs that share one TraceId, and its log writes that value on
        /// every line it appends.
        /// </summary>
        public string TraceId { get; set; }
        public string EchoToken { get; set; }
        public Request Request { get; set; }
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        public GeneralInfoType GeneralInfo { get; set; }
        public List<CurrencyConversionType> CurrencyConversion { get; set; }
    }

    public class AddressType
    {
        /// <summary>
        /// In XML this is an AddressLines element holding one string element per line.
        /// </summary>
        public string[] AddressLines { get; set; }
        public string CityName { get; set; }
        public string PostalCode { get; set; }
        public string Province { get; set; }
        public string Country { get; set; }
    }

    public class BasicPropertyInfoType
    {
        public string HotelCode { get; set; }
        public string HotelName { get; set; }
        public AddressType Address { get; set; }
        public string HotelPictures { get; set; }
        public string HotelDescription { get; set; }
        /// <summary>
        /// Because this is text, it takes HotelProperty.GetStarRating's result as it is: "4" from
        /// "4*", and a category with no digits, such as "Boutique", unchanged.
        /// </summary>
        public string StarRating { get; set; }
        public string Meals { get; set; }
        public string BedType { get; set; }
    }

    public class HotelStay
    {
        public int SourceId { get; set; }
        public BasicPropertyInfoType BasicPropertyInfo { get; set; }
        public decimal TotalAmount { get; set; }
    }

    /// <summary>
    /// The comma-separated star ratings and boards found by a search, offered to narrow it.
    /// </summary>
    public class FilterType
    {
        public string HotelRating { get; set; }
        public string Meals { get; set; }
    }

    public class HotelSearchRS
    {
        public List<HotelStay> HotelStays { get; set; }
        public FilterType Filter { get; set; }
    }

    public class Image
    {
        public string Url { get; set; }
    }

    public class HotelFacilities
    {
        public string Type { get; set; }
        public string Description { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// The class is empty: XmlSerializer writes a non-null instance as an empty element and leaves
    /// out a null one.
    /// </summary>
    public class BasicAmenity
    {
    }

    /// <summary>
    /// Any text other than DEFAULT or NIGHTS in this element makes XmlSerializer throw an
    /// InvalidOperationException while deserializing.
    /// </summary>
    public enum AmountPercentTypeBasisType
    {
        DEFAULT,
        NIGHTS
    }

    public class AmountPercentType
    {
        public AmountPercentTypeBasisType BasisType { get; set; }
        public decimal Percent { get; set; }
        public int NmbrOfNights { get; set; }
    }

    public class CancelPenaltyType
    {
        public AmountPercentType AmountPercent { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }

    public class CancelPenaltiesType
    {
        public CancelPenaltyType[] CancelPenalties { get; set; }
    }

    public class RoomsType
    {
        public string Status { get; set; }
        public bool CheckCNX { get; set; }
        public bool CheckRatesMandatory { get; set; }
        public string RoomType { get; set; }
        public string BoardBasis { get; set; }
        /// <summary>
        /// The price code is found by cutting at the last '|' and passing what follows to
        /// EncryptDecryptData.Decode; passing any other part can throw a FormatException when that
        /// part is not Base64.
        /// </summary>
        public string RoomTypeCode { get; set; }
        public decimal TotalPrice { get; set; }
        public string FilterMealType { get; set; }
        public BasicAmenity RoomAmenities { get; set; }
        public string OtherFacilities { get; set; }
        public CancelPenaltiesType CancelPolicies { get; set; }
    }

    public class HotelRoomRS
    {
        public string EchoToken { get; set; }
        public string TransactionIdentifier { get; set; }
        /// <summary>
        /// This is not nullable, so it is always written and reads as DateTime.MinValue when the
        /// element is missing.
        /// </summary>
        public DateTime TimeStamp { get; set; }
        public int SourceId { get; set; }
        public string HotelCode { get; set; }
        public string HotelName { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public string HotelDescription { get; set; }
        public Image[] Images { get; set; }
        public List<HotelFacilities> Facilities { get; set; }
        public string Address { get; set; }
        public string PhoneNo { get; set; }
        public string Email { get; set; }
        public string StarRating { get; set; }
        public string CheckInTime { get; set; }
        public string CheckOutTime { get; set; }
        public string GTCityId { get; set; }
        public string CountryCode { get; set; }
        public string CityName { get; set; }
        public RoomsType[] RoomTypes { get; set; }
    }

    public class AccommodationType
    {
        public string HotelId { get; set; }
        public string RoomTypeCode { get; set; }
    }

    /// <summary>
    /// PrePaymentDeadline is in days: the cancel policies start that many days earlier.
    /// </summary>
    public class AgentType
    {
        public string UserName { get; set; }
        public int PrePaymentDeadline { get; set; }
    }

    public class CheckRatesRQ
    {
        public string TraceId { get; set; }
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        public AccommodationType Accommodation { get; set; }
        public GeneralInfoType GeneralInfo { get; set; }
        public List<CurrencyConversionType> CurrencyConversion { get; set; }
        public AgentType Agent { get; set; }
        public StayDateRangeType StayDateRange { get; set; }
    }

    public class CheckRatesRS
    {
        public string TraceId { get; set; }
        public string Status { get; set; }
        public CancelPenaltiesType CancelPolicies { get; set; }
    }

    public class AdultType
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    public class ChildType
    {
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// Unlike GuestCountType.Age, this is an int: non-numeric text makes XmlSerializer throw,
        /// and a missing element gives 0.
        /// </summary>
        public int Age { get; set; }
    }

    public class BookRoomType
    {
        public AdultType[] Adults { get; set; }
        public ChildType[] Childs { get; set; }
        public int TotalChild { get; set; }
    }

    public class HotelBookRQ
    {
        public string TraceId { get; set; }
        /// <summary>
        /// When Audit.InsertBookingDetail gets this id together with the TraceId, the record goes
        /// to Bookings/&lt;TraceId&gt;_&lt;FileBookingId&gt;.xml under the audit folder, and
        /// File.WriteAllText replaces any earlier record of the same pair.
        /// </summary>
        public string FileBookingId { get; set; }
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        public AgentType Agent { get; set; }
        public AccommodationType Accommodation { get; set; }
        /// <summary>
        /// This holds one BookRoomType per room, each naming that room's adults and children.
        /// </summary>
        public BookRoomType[] Rooms { get; set; }
        public GeneralInfoType GeneralInfo { get; set; }
        public List<CurrencyConversionType> CurrencyConversion { get; set; }
    }

    public class HotelBookRS
    {
        public string FileBookingId { get; set; }
        public string Status { get; set; }
        public string SupplierRef { get; set; }
        public AddressType HotelAddress { get; set; }
        public string PhoneNo { get; set; }
        public string Timings { get; set; }
        public CancelPenaltiesType CancelPolicies { get; set; }
    }

    /// <summary>
    /// The cancel request and its reply in one: SupplierRef is the booking's localizador^localizador_corto.
    /// </summary>
    public class HotelCancelRQRS
    {
        public string TraceId { get; set; }
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        public string SupplierRef { get; set; }
        public string CancelId { get; set; }
        public string CancelStatus { get; set; }
    }
}
