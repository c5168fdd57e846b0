/*
 * Maps unqualified XML elements and attributes onto plain classes so that XmlSerializer can read
 * and write them; the classes contain only name mappings and no logic. Two trees share the
 * namespace. The first runs from HotelResults through respuesta, param, hotls and hot down to the
 * nested res, pax, hab and reg data. The second runs from respuesta through parametros to hotel,
 * with its services, photos and politicaCanc entries. Almost every value stays a string, so
 * parsing and checking are left to callers, while the few int and double members are parsed during
 * deserialization. When writing, elements come out in property declaration order.
 */
using System.Xml.Serialization;
using System.Collections.Generic;

namespace HotelSources
{
    /// <summary>
    /// XmlRoot only takes effect when Reg is serialized as the root. Nested inside hab, the element
    /// name comes from the XmlElement on Hab.Reg, and the same holds for every class below.
    /// </summary>
    [XmlRoot(ElementName = "reg")]
    public class Reg
    {
        [XmlElement(ElementName = "RoomName")]
        public string RoomName { get; set; }
        [XmlElement(ElementName = "AdultChldCode")]
        public string AdultChldCode { get; set; }
        /// <summary>
        /// Each repeated lin child becomes one list entry in document order, with no wrapping
        /// element, and writing emits one lin element per entry.
        /// </summary>
        [XmlElement(ElementName = "lin")]
        public List<string> Lin { get; set; }
        /// <summary>
        /// The attributes cod, prr, pvp, div, esr and nr are all strings, so any text sent, such as
        /// "120,50" or "120.50", is kept as is with no number parsing here.
        /// </summary>
        [XmlAttribute(AttributeName = "cod")]
        public string Cod { get; set; }
        [XmlAttribute(AttributeName = "prr")]
        public string Prr { get; set; }
        [XmlAttribute(AttributeName = "pvp")]
        public string Pvp { get; set; }
        [XmlAttribute(AttributeName = "div")]
        public string Div { get; set; }
        [XmlAttribute(AttributeName = "esr")]
        public string Esr { get; set; }
        [XmlAttribute(AttributeName = "nr")]
        public string Nr { get; set; }
    }

    /// <summary>
    /// Because Reg is marked XmlElement rather than XmlArray, the reg elements sit directly inside
    /// hab, and each one adds an entry.
    /// </summary>
    [XmlRoot(ElementName = "hab")]
    public class Hab
    {
        [XmlElement(ElementName = "reg")]
        public List<Reg> Reg { get; set; }
        [XmlAttribute(AttributeName = "cod")]
        public string Cod { get; set; }
        [XmlAttribute(AttributeName = "desc")]
        public string Desc { get; set; }
    }

    /// <summary>
    /// The chain res, pax, hab, reg follows the XML nesting, so a caller reaches one reg through
    /// hot.Res.Pax[i].Hab[j].Reg[k], checking each level for null.
    /// </summary>
    [XmlRoot(ElementName = "pax")]
    public class Pax
    {
        [XmlElement(ElementName = "hab")]
        public List<Hab> Hab { get; set; }
        [XmlAttribute(AttributeName = "cod")]
        public string Cod { get; set; }
    }

    [XmlRoot(ElementName = "res")]
    public class Res
    {
        [XmlElement(ElementName = "pax")]
        public List<Pax> Pax { get; set; }
    }

    /// <summary>
    /// Every element here is a string: an absent element leaves null and an empty one gives "", so
    /// callers can tell the two apart.
    /// </summary>
    [XmlRoot(ElementName = "hot")]
    public class Hot
    {
        [XmlElement(ElementName = "cod")]
        public string Cod { get; set; }
        [XmlElement(ElementName = "afi")]
        public string Afi { get; set; }
        [XmlElement(ElementName = "nom")]
        public string Nom { get; set; }
        [XmlElement(ElementName = "pro")]
        public string Pro { get; set; }
        [XmlElement(ElementName = "prn")]
        public string Prn { get; set; }
        [XmlElement(ElementName = "pob")]
        public string Pob { get; set; }
        [XmlElement(ElementName = "cat")]
        public string Cat { get; set; }
        [XmlElement(ElementName = "fen")]
        public string Fen { get; set; }
        [XmlElement(ElementName = "fsa")]
        public string Fsa { get; set; }
        [XmlElement(ElementName = "pdr")]
        public string Pdr { get; set; }
        [XmlElement(ElementName = "cal")]
        public string Cal { get; set; }
        [XmlElement(ElementName = "mar")]
        public string Mar { get; set; }
        /// <summary>
        /// Res is the only nested object in hot, and it stays null when res is missing.
        /// </summary>
        [XmlElement(ElementName = "res")]
        public Res Res { get; set; }
        [XmlElement(ElementName = "pns")]
        public string Pns { get; set; }
        [XmlElement(ElementName = "end")]
        public string End { get; set; }
        [XmlElement(ElementName = "enh")]
        public string Enh { get; set; }
        [XmlElement(ElementName = "cat2")]
        public string Cat2 { get; set; }
        [XmlElement(ElementName = "tipo_establecimiento")]
        public string Tipo_establecimiento { get; set; }
        [XmlElement(ElementName = "int")]
        public string Int { get; set; }
        [XmlElement(ElementName = "cpo")]
        public string Cpo { get; set; }
        [XmlElement(ElementName = "dir")]
        public string Dir { get; set; }
        [XmlElement(ElementName = "desc")]
        public string Desc { get; set; }
        [XmlElement(ElementName = "como_llegar")]
        public string Como_llegar { get; set; }
        [XmlElement(ElementName = "foto")]
        public string Foto { get; set; }
        [XmlElement(ElementName = "thumbnail")]
        public string Thumbnail { get; set; }
        /// <summary>
        /// Lon and lat stay strings, unlike longitud and latitud on Hotel, so a hot element with
        /// empty or comma-decimal coordinates still deserializes.
        /// </summary>
        [XmlElement(ElementName = "lon")]
        public string Lon { get; set; }
        [XmlElement(ElementName = "lat")]
        public string Lat { get; set; }
    }

    [XmlRoot(ElementName = "hotls")]
    public class Hotls
    {
        [XmlElement(ElementName = "hot")]
        public List<Hot> Hot { get; set; }
        /// <summary>
        /// num is read as text and is never compared with how many hot elements are actually
        /// present.
        /// </summary>
        [XmlAttribute(AttributeName = "num")]
        public string Num { get; set; }
    }

    [XmlRoot(ElementName = "param")]
    public class Param
    {
        [XmlElement(ElementName = "hotls")]
        public Hotls Hotls { get; set; }
        [XmlElement(ElementName = "id")]
        public string Id { get; set; }
    }

    /// <summary>
    /// A respuesta may fill param, parametros, both or neither, and each stays null when its
    /// element is absent, so the caller must check which one was sent.
    /// </summary>
    [XmlRoot(ElementName = "respuesta")]
    public class Respuesta
    {
        [XmlElement(ElementName = "tipo")]
        public string Tipo { get; set; }
        [XmlElement(ElementName = "nombre")]
        public string Nombre { get; set; }
        [XmlElement(ElementName = "agencia")]
        public string Agencia { get; set; }
        [XmlElement(ElementName = "param")]
        public Param Param { get; set; }
        [XmlElement(ElementName = "parametros")]
        public Parametros Parametros { get; set; }
    }

    /// <summary>
    /// Several respuesta elements under the root become list entries in document order.
    /// </summary>
    [XmlRoot(ElementName = "HotelResults")]
    public class HotelResults
    {
        [XmlElement(ElementName = "respuesta")]
        public List<Respuesta> Respuesta { get; set; }
    }

    /// <summary>
    /// One politicaCanc mixes child elements, the fecha attribute and loose text, so it is read as
    /// mixed content.
    /// </summary>
    [XmlRoot(ElementName = "politicaCanc")]
    public class PoliticaCanc
    {
        /// <summary>
        /// As an int, dias_antelacion is parsed by XmlConvert. An empty or non-numeric element
        /// makes deserialization throw InvalidOperationException, while a missing element leaves 0,
        /// and serialization always writes the value, even 0.
        /// </summary>
        [XmlElement(ElementName = "dias_antelacion")]
        public int DiasAntelacion { get; set; }
        [XmlElement(ElementName = "horas_antelacion")]
        public string HorasAntelacion { get; set; }
        [XmlElement(ElementName = "noches_gasto")]
        public string NochesGasto { get; set; }
        [XmlElement(ElementName = "estCom_gasto")]
        public string EstComGasto { get; set; }
        [XmlElement(ElementName = "concepto")]
        public string Concepto { get; set; }
        [XmlElement(ElementName = "entra_en_gastos")]
        public string EntraEnGastos { get; set; }
        /// <summary>
        /// fecha stays a string, so no date format is enforced when reading.
        /// </summary>
        [XmlAttribute(AttributeName = "fecha")]
        public string Fecha { get; set; }  
        /// <summary>
        /// Collects character data placed directly inside politicaCanc, outside its child elements.
        /// It stays null when there is none.
        /// </summary>
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// parametros serves several kinds of reply. Only the members whose elements were sent get
    /// filled, and all the others stay null.
    /// </summary>
    [XmlRoot(ElementName = "parametros")]
    public class Parametros
    {
        /// <summary>
        /// Repeated politicaCanc elements become entries in document order, and nothing sorts them
        /// by fecha or dias_antelacion.
        /// </summary>
        [XmlElement(ElementName = "politicaCanc")]
        public List<PoliticaCanc> PoliticaCanc { get; set; }
        [XmlElement(ElementName = "id")]
        public string Id { get; set; }
        [XmlElement(ElementName = "estado")]
        public string Estado { get; set; }
        [XmlElement(ElementName = "localizador")]
        public string Localizador { get; set; }
        [XmlElement(ElementName = "localizador_corto")]
        public string LocalizadorCorto { get; set; }
        [XmlElement(ElementName = "observaciones")]
        public string Observaciones { get; set; }
        /// <summary>
        /// Reuses Hotel, so its double parsing rules also apply whenever parametros embeds a hotel.
        /// </summary>
        [XmlElement(ElementName = "hotel")]
        public Hotel Hotel { get; set; }
        [XmlElement(ElementName = "n_localizador")]
        public string NLocalizador { get; set; }
        [XmlElement(ElementName = "importe_total_reserva")]
        public string ImporteTotalReserva { get; set; }
        [XmlElement(ElementName = "divisa_total")]
        public string DivisaTotal { get; set; }
        [XmlElement(ElementName = "n_mensaje")]
        public string NMensaje { get; set; }
        [XmlElement(ElementName = "n_expediente")]
        public string NExpediente { get; set; }
        /// <summary>
        /// Typed as object, so XmlSerializer keeps the datos content untyped: child content arrives
        /// as XmlNode objects rather than typed members, and callers must walk those nodes
        /// themselves.
        /// </summary>
        [XmlElement(ElementName = "datos")]
        public object Datos { get; set; }
    }

    [XmlRoot(ElementName = "fotos")]
    public class Fotos
    {
        /// <summary>
        /// One string per foto element, in document order.
        /// </summary>
        [XmlElement(ElementName = "foto")]
        public List<string> Foto { get; set; }
    }

    [XmlRoot(ElementName = "servicio")]
    public class Servicio
    {
        /// <summary>
        /// Same int rule as dias_antelacion: an empty or non-numeric codigo_servicio makes the
        /// whole deserialization fail.
        /// </summary>
        [XmlElement(ElementName = "codigo_servicio")]
        public int CodigoServicio { get; set; }
        [XmlElement(ElementName = "desc_serv")]
        public string DescServ { get; set; }
    }

    [XmlRoot(ElementName = "servicios")]
    public class Servicios
    {
        [XmlElement(ElementName = "servicio")]
        public List<Servicio> Servicio { get; set; }
    }

    [XmlRoot(ElementName = "servicio_habitacion")]
    public class ServicioHabitacion
    {
        /// <summary>
        /// codigo_servicio_hab follows the same int parsing rule, while descripciones stays free
        /// text.
        /// </summary>
        [XmlElement(ElementName = "codigo_servicio_hab")]
        public int CodigoServicioHab { get; set; }
        [XmlElement(ElementName = "descripciones")]
        public string Descripciones { get; set; }
    }

    [XmlRoot(ElementName = "servicios_habitacion")]
    public class ServiciosHabitacion
    {
        [XmlElement(ElementName = "servicio_habitacion")]
        public List<ServicioHabitacion> ServicioHabitacion { get; set; }
    }

    /// <summary>
    /// Apart from the object members and the two double coordinates, every member is plain text,
    /// including checkin, checkout and the age fields.
    /// </summary>
    [XmlRoot(ElementName = "hotel")]
    public class Hotel
    {
        [XmlElement(ElementName = "pais")]
        public string Pais { get; set; }
        [XmlElement(ElementName = "codigo_hotel")]
        public string CodigoHotel { get; set; }
        [XmlElement(ElementName = "codigo")]
        public string Codigo { get; set; }
        [XmlElement(ElementName = "hot_afiliacion")]
        public string HotAfiliacion { get; set; }
        [XmlElement(ElementName = "nombre_h")]
        public string NombreH { get; set; }
        [XmlElement(ElementName = "direccion")]
        public string Direccion { get; set; }
        [XmlElement(ElementName = "codprovincia")]
        public string Codprovincia { get; set; }
        [XmlElement(ElementName = "provincia")]
        public string Provincia { get; set; }
        [XmlElement(ElementName = "codpoblacion")]
        public string Codpoblacion { get; set; }
        [XmlElement(ElementName = "poblacion")]
        public string Poblacion { get; set; }
        [XmlElement(ElementName = "cp")]
        public string Cp { get; set; }
        [XmlElement(ElementName = "coddup")]
        public string Coddup { get; set; }
        [XmlElement(ElementName = "mail")]
        public string Mail { get; set; }
        [XmlElement(ElementName = "web")]
        public string Web { get; set; }
        [XmlElement(ElementName = "telefono")]
        public string Telefono { get; set; }
        /// <summary>
        /// fotos wraps its repeated foto elements, so this property adds one level between hotel
        /// and the photo strings.
        /// </summary>
        [XmlElement(ElementName = "fotos")]
        public Fotos Fotos { get; set; }
        [XmlElement(ElementName = "plano")]
        public string Plano { get; set; }
        [XmlElement(ElementName = "desc_hotel")]
        public string DescHotel { get; set; }
        [XmlElement(ElementName = "num_habitaciones")]
        public string NumHabitaciones { get; set; }
        [XmlElement(ElementName = "como_llegar")]
        public string ComoLlegar { get; set; }
        [XmlElement(ElementName = "tipo_establecimiento")]
        public string TipoEstablecimiento { get; set; }
        [XmlElement(ElementName = "categoria")]
        public string Categoria { get; set; }
        [XmlElement(ElementName = "categoria2")]
        public string Categoria2 { get; set; }
        [XmlElement(ElementName = "logo_h")]
        public string LogoH { get; set; }
        [XmlElement(ElementName = "checkin")]
        public string Checkin { get; set; }
        [XmlElement(ElementName = "checkout")]
        public string Checkout { get; set; }
        [XmlElement(ElementName = "edadnindes")]
        public string Edadnindes { get; set; }
        [XmlElement(ElementName = "edadninhas")]
        public string Edadninhas { get; set; }
        [XmlElement(ElementName = "currency")]
        public string Currency { get; set; }
        [XmlElement(ElementName = "marca")]
        public string Marca { get; set; }
        /// <summary>
        /// servicios and servicios_habitacion are wrapper elements, each holding a flattened list
        /// of its child entries.
        /// </summary>
        [XmlElement(ElementName = "servicios")]
        public Servicios Servicios { get; set; }
        [XmlElement(ElementName = "servicios_habitacion")]
        public ServiciosHabitacion ServiciosHabitacion { get; set; }
        /// <summary>
        /// distancias and salones are typed as object, like datos, so their content is kept as
        /// untyped XML nodes.
        /// </summary>
        [XmlElement(ElementName = "distancias")]
        public object Distancias { get; set; }
        [XmlElement(ElementName = "salones")]
        public object Salones { get; set; }
        /// <summary>
        /// Parsed as a double by XmlConvert using invariant format, so "40.4168" reads but
        /// "40,4168" or an empty element throws. A missing element leaves 0, which serialization
        /// then writes back.
        /// </summary>
        [XmlElement(ElementName = "longitud")]
        public double Longitud { get; set; }
        [XmlElement(ElementName = "latitud")]
        public double Latitud { get; set; }
        /// <summary>
        /// city_tax and puntuacion stay strings, so any number format in them passes through
        /// unchecked.
        /// </summary>
        [XmlElement(ElementName = "city_tax")]
        public string CityTax { get; set; }
        [XmlElement(ElementName = "puntuacion")]
        public string Puntuacion { get; set; }
    }
}
