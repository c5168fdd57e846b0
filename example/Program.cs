/*
 * The start: plays the booking engine's part for one job. It reads the request file, creates Restel
 * through IHotel, calls the job and prints what comes back.
 * Usage: Example search|price|checkrates|book|cancel <request file> [hotel id, for price]
 */
using System;
using System.Collections.Generic;
using System.IO;
using Core;
using HotelBookingEngine;
using HotelSources;

namespace Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            string request = File.ReadAllText(args[1]);
            IHotel hotel = new Restel();
            switch (args[0])
            {
                case "search":
                    HotelSearchRS response = new HotelSearchRS();
                    response.HotelStays = new List<HotelStay>();
                    response.Filter = new FilterType();
                    hotel.Search(request.Deserialize<HotelSearchRQ>(), ref response);
                    Console.WriteLine(response.Serialize());
                    break;
                case "price":
                    Console.WriteLine(hotel.Price(request.Deserialize<HotelSearchRQ>(), args[2]));
                    break;
                case "checkrates":
                    Console.WriteLine(hotel.CheckRates(request.Deserialize<CheckRatesRQ>()));
                    break;
                case "book":
                    Console.WriteLine(hotel.Book(request.Deserialize<HotelBookRQ>()));
                    break;
                case "cancel":
                    Console.WriteLine(hotel.CancelBookingRQRS(request.Deserialize<HotelCancelRQRS>()));
                    break;
                default:
                    Console.WriteLine("Usage: Example search|price|checkrates|book|cancel <request file> [hotel id, for price]");
                    break;
            }
        }
    }
}
