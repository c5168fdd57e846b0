/*
 * The booking engine's helpers that a supplier adapter calls: the audit file store that joins the
 * jobs of one TraceId, the agent's credentials, XML (de)serialization, the price code inside a
 * RoomTypeCode, and the board, star rating and room text rules.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using HotelBookingEngine;

namespace Core
{
    /// <summary>
    /// Files under the folder of the appSettings key AuditFolder (default "Audit"): saved requests
    /// and replies by name, one log line per event in Audit.log, and one record per booking.
    /// Search writes from several threads at once, so every write is locked.
    /// </summary>
    public static class Audit
    {
        private static readonly object SyncRoot = new object();

        private static string FilePath(string name, string folder)
        {
            return Path.Combine(Path.GetFullPath(ConfigurationManager.AppSettings["AuditFolder"] ?? "Audit"), folder, name);
        }
        public static void SaveXml(string name, string xml, string folder)
        {
            string path = FilePath(name, folder);
            lock (SyncRoot)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, xml);
            }
        }
        public static string FetchHotelXml(string name, string folder)
        {
            string path = FilePath(name, folder);
            lock (SyncRoot)
            {
                return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
            }
        }
        public static void Add(string traceId, string eventType, string message, string detail, string supplier, bool success, string request, string response, int supplierCount, int parseCount)
        {
            Log(traceId, eventType, supplier, success, message, detail, supplierCount, parseCount, request, response);
        }
        public static void HotelBookingLog(string traceId, string eventType, string message, string detail, string supplier, bool success)
        {
            Log(traceId, eventType, supplier, success, message, detail);
        }
        public static void InsertBookingDetail(string fileBookingId, string traceId, string supplier, string userName, string status, string supplierRQ, string supplierRS, string bookRQ, string bookRS, string source)
        {
            XElement booking = new XElement("Booking",
                new XElement("FileBookingId", fileBookingId), new XElement("TraceId", traceId),
                new XElement("Supplier", supplier), new XElement("UserName", userName), new XElement("Status", status),
                new XElement("SupplierRQ", supplierRQ), new XElement("SupplierRS", supplierRS),
                new XElement("BookRQ", bookRQ), new XElement("BookRS", bookRS), new XElement("Source", source));
            SaveXml("Bookings/" + traceId + "_" + fileBookingId + ".xml", booking.ToString(), "");
        }
        public static string SerializeError(string message, string traceId)
        {
            return new XElement("Error", new XElement("TraceId", traceId), new XElement("Message", message)).ToString();
        }
        private static void Log(params object[] fields)
        {
            string line = DateTime.Now.ToString("s") + "\t" + string.Join("\t", fields.Select(f => Convert.ToString(f).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ')));
            string path = FilePath("Audit.log", "");
            lock (SyncRoot)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
    }

    public static class Credentials
    {
        /// <summary>
        /// Fills the agent's user name, password and branch at the supplier of that code; false
        /// where the agent has none there, logged when logMissing is set.
        /// </summary>
        public static bool getCredentials(List<AgentSupplierMapping> mappings, ref string userName, ref string password, ref string branch, string traceId, string supplierCode, bool logMissing)
        {
            AgentSupplierMapping mapping = mappings == null ? null : mappings.FirstOrDefault(m => m.SupplierCode == supplierCode);
            if (mapping == null)
            {
                if (logMissing)
                    Audit.HotelBookingLog(traceId, "Credentials", "Credentials Not Found", string.Empty, supplierCode, false);
                return false;
            }
            userName = mapping.UserName;
            password = mapping.Password;
            branch = mapping.Branch;
            return true;
        }
    }

    public class SerializeDeserialize<T>
    {
        /// <summary>
        /// The object that the XML holds, or null where it is not that object's XML.
        /// </summary>
        public T DeserializeData(string xml)
        {
            try
            {
                return xml.Deserialize<T>();
            }
            catch (Exception)
            {
                return default(T);
            }
        }
    }

    public static class XmlSerializerExtensions
    {
        /// <summary>
        /// Written through a StringWriter, so the declaration says encoding="utf-16".
        /// </summary>
        public static string Serialize<T>(this T value)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }
        public static T Deserialize<T>(this string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }

    /// <summary>
    /// The price code total|currency|supplierdeadline carried after the last '|' of a RoomTypeCode:
    /// Base64 holds no '|' or '^', the separators of that code.
    /// </summary>
    public static class EncryptDecryptData
    {
        public static string Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }
        public static string Decode(string code)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(code));
        }
    }

    public static class MapHotelBoardBasis
    {
        private static readonly string[] MasterBoards = { "ROOM ONLY", "BED AND BREAKFAST", "HALF BOARD", "FULL BOARD", "ALL INCLUSIVE" };

        /// <summary>
        /// The engine's board name of a supplier's board text: upper case, '&' written AND, and the
        /// texts that mean a master board mapped onto it.
        /// </summary>
        public static string GetMappedBoardBasis(string board)
        {
            string name = board.ToUpper().Replace("&", "AND");
            switch (name)
            {
                case "ONLY BED":
                    return "ROOM ONLY";
                case "HALF BOARD (DINNER)":
                    return "HALF BOARD";
                case "ALL INCLUSIVE W/O ALCOHOL":
                    return "ALL INCLUSIVE";
                default:
                    return name;
            }
        }
        public static bool IsMasterBoardBasis(string board)
        {
            return MasterBoards.Contains(board);
        }
    }

    public static class HotelProperty
    {
        /// <summary>
        /// The digits of a category such as "4*"; a category without digits stays as it is.
        /// </summary>
        public static string GetStarRating(string category)
        {
            string stars = new string(category.Where(char.IsDigit).ToArray());
            return stars.Length > 0 ? stars : category;
        }
        public static void GetCityInfo(ref HotelRoomRS hotelRoom, HotelCityType city)
        {
            if (string.IsNullOrEmpty(hotelRoom.CityName))
                hotelRoom.CityName = city.RestelCode;
        }
    }

    public static class HotelRoomsInfo
    {
        /// <summary>
        /// The names (or boards) of the rooms of one combination, in order, as one text.
        /// </summary>
        public static string GetHotelRoomInfo(List<string> rooms)
        {
            return string.Join(", ", rooms);
        }
    }
}
