/*
 * A stand-in for the Restel supplier's XML server, which these machines cannot reach. It listens on
 * 127.0.0.1, reads the agent's codes and the peticion from the form in the body of the POST, refuses
 * a request without the agent's codes, and answers the request types that the adapter sends (110,
 * 15, 24, 144, 202, 3, 142, 401) from its own data file hotels.xml, keeping its reservations in
 * memory while it runs. Every answer is computed from the request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;

namespace RestelServer
{
    public class SupplierServer
    {
        private class Reservation
        {
            public List<string> Lines { get; set; }
            public string Localizador { get; set; }
            public string LocalizadorCorto { get; set; }
            public bool Cancelled { get; set; }
        }

        private readonly XElement hotels = XElement.Load(Path.Combine(AppContext.BaseDirectory, "hotels.xml"));
        private readonly HashSet<string> issuedLines = new HashSet<string>();
        private readonly Dictionary<string, Reservation> reservations = new Dictionary<string, Reservation>();
        private readonly HttpListener listener = new HttpListener();

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]));
            Console.WriteLine("Restel stand-in listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static SupplierServer Start(int port)
        {
            SupplierServer server = new SupplierServer();
            server.listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.listener.Start();
            Task.Run(() => server.Listen());
            return server;
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = listener.GetContext();
                    string reply;
                    try
                    {
                        var form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
                        if (string.IsNullOrEmpty(form["codigousu"]) || string.IsNullOrEmpty(form["clausu"]))
                            reply = Error("0", "Acceso denegado");
                        else
                            reply = Answer(XElement.Parse(form["xml"]));
                    }
                    catch (Exception ex)
                    {
                        reply = Error("0", ex.Message);
                    }
                    byte[] body = Encoding.Latin1.GetBytes(reply);
                    context.Response.ContentType = "text/xml; charset=ISO-8859-1";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // a request that could not be read or answered: the next one is still served
                }
            }
        }

        private string Answer(XElement peticion)
        {
            string tipo = (string)peticion.Element("tipo");
            XElement p = peticion.Element("parametros");
            switch (tipo)
            {
                case "110":
                    return Availability(p);
                case "15":
                    XElement hotel = FindHotel((string)p.Element("codigo"));
                    if (hotel == null)
                        return Error(tipo, "Hotel desconocido");
                    return Reply(tipo, new XElement("parametros", new XElement("hotel",
                        new XElement("codigo", (string)hotel.Attribute("codigo")),
                        new XElement("nombre_h", (string)hotel.Attribute("nombre")),
                        new XElement("direccion", (string)hotel.Attribute("direccion")),
                        new XElement("telefono", (string)hotel.Attribute("telefono")),
                        new XElement("mail", (string)hotel.Attribute("mail")),
                        new XElement("categoria", (string)hotel.Attribute("categoria")),
                        new XElement("checkin", (string)hotel.Attribute("checkin")),
                        new XElement("checkout", (string)hotel.Attribute("checkout")),
                        new XElement("fotos", hotel.Elements("foto").Select(f => new XElement("foto", f.Value))),
                        new XElement("servicios", hotel.Elements("servicio").Select(s => new XElement("servicio",
                            new XElement("codigo_servicio", (string)s.Attribute("codigo")), new XElement("desc_serv", s.Value)))),
                        new XElement("servicios_habitacion", hotel.Elements("servicio_habitacion").Select(s => new XElement("servicio_habitacion",
                            new XElement("codigo_servicio_hab", (string)s.Attribute("codigo")), new XElement("descripciones", s.Value)))),
                        new XElement("longitud", (string)hotel.Attribute("longitud")),
                        new XElement("latitud", (string)hotel.Attribute("latitud")))));
                case "24":
                    return Reply(tipo, new XElement("parametros", p.Elements("lin").Select(l =>
                        new XElement("observaciones", (string)FindHotel(l.Value.Split('#')[0])?.Attribute("observaciones")))));
                case "144":
                    return Reply(tipo, new XElement("parametros", CancelPolicies(p.Element("datos_reserva").Elements("lin").First().Value)));
                case "202":
                    return Reserve(p);
                case "3":
                    return Confirm(p);
                case "142":
                    Reservation booked = reservations.Values.FirstOrDefault(r => r.Localizador == (string)p.Element("localizador"));
                    if (booked == null)
                        return Error(tipo, "Reserva desconocida");
                    return Reply(tipo, new XElement("parametros", CancelPolicies(booked.Lines[0])));
                case "401":
                    return Cancel(p);
                default:
                    return Error(tipo, "Tipo de peticion desconocido");
            }
        }

        private string Availability(XElement p)
        {
            DateTime checkIn = DateTime.ParseExact((string)p.Element("fechaentrada"), "MM/dd/yyyy", CultureInfo.InvariantCulture);
            DateTime checkOut = DateTime.ParseExact((string)p.Element("fechasalida"), "MM/dd/yyyy", CultureInfo.InvariantCulture);
            if (checkIn < DateTime.Today)
                return Error("110", "Check-in date cannot be earlier than the current date.");
            int nights = (checkOut - checkIn).Days;
            var asked = Enumerable.Range(1, 99).TakeWhile(i => p.Element("paxes" + i) != null)
                .GroupBy(i => (string)p.Element("paxes" + i))
                .Select(g => new { Paxes = g.Key, Rooms = g.Sum(i => (int)p.Element("numhab" + i)) }).ToList();
            List<XElement> found = hotels.Elements("provincia").Where(x => (string)x.Attribute("codigo") == (string)p.Element("provincia") && (string)x.Attribute("pais") == (string)p.Element("pais")).Elements("hotel").ToList();
            return Reply("110", new XElement("param", new XElement("hotls", new XAttribute("num", found.Count), found.Select(h => new XElement("hot",
                new XElement("cod", (string)h.Attribute("codigo")),
                new XElement("nom", (string)h.Attribute("nombre")),
                h.Attributes("poblacion").Select(a => new XElement("pob", a.Value)),
                new XElement("cat", (string)h.Attribute("categoria")),
                new XElement("foto", (string)h.Element("foto")),
                new XElement("desc", (string)h.Attribute("descripcion")),
                new XElement("lat", (string)h.Attribute("latitud")),
                new XElement("lon", (string)h.Attribute("longitud")),
                new XElement("res", asked.Select(a => new XElement("pax", new XAttribute("cod", a.Paxes),
                    h.Elements("habitacion").Select(hab => new XElement("hab", new XAttribute("cod", (string)hab.Attribute("codigo")), new XAttribute("desc", (string)hab.Attribute("descripcion")),
                        hab.Elements("regimen").Select(reg =>
                        {
                            string price = (decimal.Parse((string)reg.Attribute("precio"), CultureInfo.InvariantCulture) * nights * a.Rooms).ToString("0.00", CultureInfo.InvariantCulture);
                            string lin = string.Join("#", (string)h.Attribute("codigo"), a.Rooms, (string)hab.Attribute("codigo"), (string)reg.Attribute("codigo"),
                                checkIn.ToString("yyyyMMdd"), checkOut.ToString("yyyyMMdd"), a.Paxes, price);
                            issuedLines.Add(lin);
                            return new XElement("reg", new XAttribute("cod", (string)reg.Attribute("codigo")), new XAttribute("prr", price),
                                reg.Attributes("pvp").Select(pvp => new XAttribute("pvp", (decimal.Parse(pvp.Value, CultureInfo.InvariantCulture) * nights * a.Rooms).ToString("0.00", CultureInfo.InvariantCulture))),
                                new XAttribute("div", "GBP"), new XAttribute("esr", "OK"), new XAttribute("nr", "0"), new XElement("lin", lin));
                        })))))))))));
        }

        private IEnumerable<XElement> CancelPolicies(string lin)
        {
            string[] fields = lin.Split('#');
            DateTime checkIn = DateTime.ParseExact(fields[4], "yyyyMMdd", CultureInfo.InvariantCulture);
            return FindHotel(fields[0]).Elements("cancelacion").Select(c => new XElement("politicaCanc",
                new XAttribute("fecha", checkIn.AddDays(-(int)c.Attribute("dias")).ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)),
                new XElement("dias_antelacion", (int)c.Attribute("dias")),
                new XElement("horas_antelacion", 0),
                new XElement("noches_gasto", (string)c.Attribute("noches") ?? "0"),
                new XElement("estCom_gasto", (string)c.Attribute("porcentaje") ?? "0")));
        }

        private string Reserve(XElement p)
        {
            List<string> lines = p.Element("res").Elements("lin").Select(l => l.Value).ToList();
            if (lines.Count == 0 || lines.Any(l => !issuedLines.Contains(l) || l.Split('#')[0] != (string)p.Element("codigo_hotel")) || !p.Element("paxes").Elements("pax").Any())
                return Error("202", "Linea de reserva no valida");
            string number = "P" + (reservations.Count + 1);
            reservations[number] = new Reservation { Lines = lines };
            decimal total = lines.Sum(l => decimal.Parse(l.Split('#')[7], CultureInfo.InvariantCulture));
            return Reply("202", new XElement("parametros",
                new XElement("estado", "00"),
                new XElement("n_localizador", number),
                new XElement("importe_total_reserva", total.ToString("0.00", CultureInfo.InvariantCulture)),
                new XElement("divisa_total", "GBP")));
        }

        private string Confirm(XElement p)
        {
            Reservation reservation;
            if ((string)p.Element("accion") != "AE" || !reservations.TryGetValue((string)p.Element("localizador"), out reservation) || reservation.Localizador != null)
                return Error("3", "Reserva pendiente desconocida");
            reservation.LocalizadorCorto = (4700 + int.Parse(((string)p.Element("localizador")).Substring(1))).ToString();
            reservation.Localizador = "RST" + reservation.Lines[0].Split('#')[0] + "-" + reservation.LocalizadorCorto;
            return Reply("3", new XElement("parametros",
                new XElement("estado", "00"),
                new XElement("localizador", reservation.Localizador),
                new XElement("localizador_corto", reservation.LocalizadorCorto)));
        }

        private string Cancel(XElement p)
        {
            Reservation reservation = reservations.Values.FirstOrDefault(r => r.Localizador == (string)p.Element("localizador_largo") && r.LocalizadorCorto == (string)p.Element("localizador_corto"));
            string why = reservation == null ? "Error: reserva desconocida" : reservation.Cancelled ? "Error: la reserva ya estaba anulada" : null;
            if (why == null)
                reservation.Cancelled = true;
            return Reply("401", new XElement("parametros",
                new XElement("estado", why == null ? "00" : "99"),
                new XElement("localizador", (string)p.Element("localizador_largo")),
                new XElement("localizador_baja", why ?? "Su reserva ha sido anulada")));
        }

        private XElement FindHotel(string code)
        {
            return hotels.Elements("provincia").Elements("hotel").FirstOrDefault(h => (string)h.Attribute("codigo") == code);
        }

        private static string Error(string tipo, string why)
        {
            return Reply(tipo, new XElement("parametros", new XElement("estado", "99"), new XElement("error", why)));
        }

        private static string Reply(string tipo, XElement content)
        {
            return "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>" + new XElement("respuesta", new XElement("tipo", tipo), content).ToString(SaveOptions.DisableFormatting);
        }
    }
}
