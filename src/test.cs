/*
 * Holds two string ids that nothing here checks or links together.
 */
namespace HotelSources
{
    public class test
    {
        public string FileBookingId
        {
            get; set;
        }
        public string BookingId
        {
            get; set;
        }
    }
}
