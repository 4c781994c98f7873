// The jobs of ../shared/JOBS.md, driven as a browser would (HTTP with cookies and the Referer) against the
// application that scripts/test.sh starts on 127.0.0.1:8080. Each Navegador is one user, with its own session.
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

public class TrabajosTests
{
    const string Raiz = "http://127.0.0.1:8080/ProyectoCarga/";
    const string Aviso = "Cargue un documento por favor en el boton *Seleccionar archivo*";

    record Fila(string Id, string Nombre, string Codigo, string Inicio, string Fin, string Extension);

    /// <summary>
    /// Each instance has its own cookie container, so the application sees a separate session per
    /// Navegador; pagina remembers the last path opened and becomes the Referer of every post.
    /// </summary>
    class Navegador
    {
        readonly HttpClient http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Raiz) };
        string pagina = "";
        // The status that its posts must end with; a test that expects a refusal sets it.
        public HttpStatusCode Espera = HttpStatusCode.OK;

        public string Abrir(string ruta)
        {
            pagina = ruta;
            // GetStringAsync throws on a status that is not success, so a page that fails to open
            // fails the test; .Result blocks until the body arrives.
            return http.GetStringAsync(ruta).Result;
        }

        public HttpResponseMessage Enviar(string ruta, HttpContent contenido)
        {
            var pedido = new HttpRequestMessage(HttpMethod.Post, ruta) { Content = contenido };
            pedido.Headers.Referrer = new Uri(new Uri(Raiz), pagina);
            // HttpClientHandler follows redirects by default, so the status checked below and
            // RequestMessage.RequestUri belong to the final page after any redirect, which is what
            // the tests read after uploads.
            var respuesta = http.SendAsync(pedido).Result;
            Assert.True(respuesta.StatusCode == Espera, ruta + ": " + respuesta.StatusCode);
            return respuesta;
        }

        public HttpResponseMessage Publicar(string ruta, params (string, string)[] campos) =>
            Enviar(ruta, new FormUrlEncodedContent(campos.Select(c => KeyValuePair.Create(c.Item1, c.Item2))));

        public string Formulario(string ruta, params (string, string)[] campos) => Texto(Publicar(ruta, campos));

        // The upload form; an empty name is a form sent with no file chosen, as a browser sends it.
        public HttpResponseMessage Subir(string controlador, string nombre, byte[] datos, params (string, string)[] campos)
        {
            var formulario = new MultipartFormDataContent();
            var archivo = new ByteArrayContent(datos);
            // Name and FileName carry their own quotes, so the header reads name="Archivo";
            // filename="..."; an empty nombre with no bytes gives filename="", as a form with no
            // file chosen.
            archivo.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"Archivo\"", FileName = "\"" + nombre + "\"" };
            formulario.Add(archivo);
            foreach (var (campo, valor) in campos) formulario.Add(new StringContent(valor), campo);
            return Enviar(controlador + "/SubirArchivo", formulario);
        }
    }

    static string Texto(HttpResponseMessage respuesta) => respuesta.Content.ReadAsStringAsync().Result;

    /// <summary>
    /// A fresh request id each call, T followed by the first 12 hex digits of a new Guid, so rows
    /// left by earlier runs or other tests do not share it.
    /// </summary>
    static string NuevaSolicitud() => "T" + Guid.NewGuid().ToString("N").Substring(0, 12);

    static bool TomaFechas(string pagina) => pagina == "HojaSeg" || pagina == "RegistroSanitario";

    /// <summary>
    /// Pages without date fields get no extra fields, so their form carries only the file; for the
    /// two that take dates, inicio changes between uploads (2020-01-01, then 2020-02-01) to tell
    /// them apart in the listing.
    /// </summary>
    static (string, string)[] Fechas(string pagina, string inicio) => TomaFechas(pagina)
        ? new[] { ("txtFechaInicio", inicio), ("txtFechaFin", "2021-01-01"), ("txtFechaExtension", "2022-01-01"), ("txtCodigoDocumento", "RS-1") }
        : new (string, string)[0];

    /// <summary>
    /// Reads each table row as five cells followed by the hidden dsa_iddocumento input; Singleline
    /// lets .*? cross line breaks, the lazy match stops at the first id input after the cells, and
    /// group 6, the id, becomes Fila.Id.
    /// </summary>
    static List<Fila> Filas(string html) => Regex.Matches(html,
            @"<td>(.*?)</td>\s*<td>(.*?)</td>\s*<td>(.*?)</td>\s*<td>(.*?)</td>\s*<td>(.*?)</td>.*?name=""dsa_iddocumento"" value=""(\d+)""", RegexOptions.Singleline)
        .Select(m => new Fila(m.Groups[6].Value, m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value, m.Groups[5].Value)).ToList();

    [Theory]
    [InlineData("Documento")]           // kind 7
    [InlineData("HojaDeSeguridad")]     // kind 5
    [InlineData("NotiOb")]              // kind 3
    [InlineData("NotiPrecios")]         // kind 6
    [InlineData("NotiSanitaria")]       // kind 2
    [InlineData("PosiblesControlados")] // kind 19
    [InlineData("Imagen")]              // kind -1
    [InlineData("RegistroSanitario")]   // kind 1
    [InlineData("HojaSeg")]             // every kind of the request; stores -1
    public void PaginaDeDocumentos(string pagina)
    {
        // otro opens the upload page without ever choosing a request, so its upload must be
        // refused with 400; it then switches to new requests between usuario's steps to show the
        // sessions stay apart.
        Navegador usuario = new Navegador(), otro = new Navegador { Espera = HttpStatusCode.BadRequest };
        otro.Abrir($"{pagina}/Subir");
        otro.Subir(pagina, "sin_solicitud.txt", new byte[] { 3 }, Fechas(pagina, "2020-01-01"));
        // The next uploads are decoys: one under another request through the same page, one under
        // this request through another page; only HojaSeg, which lists every kind, must show the
        // second.
        string solicitud = NuevaSolicitud(), otraPagina = pagina == "Documento" ? "NotiOb" : "Documento";
        usuario.Abrir($"{pagina}/Index?id={NuevaSolicitud()}");
        usuario.Subir(pagina, "de_otra_solicitud.txt", new byte[] { 1 }, Fechas(pagina, "2020-01-01"));
        usuario.Abrir($"{otraPagina}/Index?id={solicitud}");
        usuario.Subir(otraPagina, "de_otro_tipo.txt", new byte[] { 2 });

        usuario.Abrir($"{pagina}/Index?id={solicitud}");
        otro.Abrir($"{pagina}/Index?id={NuevaSolicitud()}");
        usuario.Subir(pagina, "un_nombre_de_archivo_muy_largo_de_verdad.txt", Encoding.UTF8.GetBytes("primero"), Fechas(pagina, "2020-01-01"));
        string subir = usuario.Abrir($"{pagina}/Subir");
        Assert.Contains("name=\"Archivo\"", subir);
        // The date fields must appear on the upload page exactly for the pages that take dates.
        Assert.Equal(TomaFechas(pagina), subir.Contains("name=\"txtFechaInicio\""));
        // 20000 bytes of i*7 cut to a byte, so the download below compares a binary body of many
        // kilobytes byte for byte.
        byte[] segundo = Enumerable.Range(0, 20000).Select(i => (byte)(i * 7)).ToArray();
        var subida = usuario.Subir(pagina, "segundo.pdf", segundo, Fechas(pagina, "2020-02-01"));
        // After the redirect the upload lands on the listing of the request chosen in the session,
        // the one usuario last opened through Index.
        Assert.Equal("?id=" + solicitud, subida.RequestMessage.RequestUri.Query);
        var filas = Filas(Texto(subida));

        // Expected stored names: the long name cut to its first 30 characters,
        // un_nombre_de_archivo_muy_largo, then .txt appended; a short name keeps all of itself
        // plus its extension again, segundo.pdf giving segundo.pdf.pdf.
        var esperados = new List<string> { "segundo.pdf.pdf", "un_nombre_de_archivo_muy_largo.txt" };
        if (pagina == "HojaSeg") esperados.Insert(0, "de_otro_tipo.txt.txt");
        Assert.Equal(esperados, filas.Select(f => f.Nombre));
        var documento = filas.Single(f => f.Nombre == "segundo.pdf.pdf");
        string hoy = DateTime.Now.ToString("yyyy-MM-dd");
        // Pages without date fields are expected to store an empty code and today in all three
        // dates, formatted yyyy-MM-dd like the listing cells.
        Assert.Equal(TomaFechas(pagina) ? ("RS-1", "2020-02-01", "2021-01-01", "2022-01-01") : ("", hoy, hoy, hoy),
            (documento.Codigo, documento.Inicio, documento.Fin, documento.Extension));

        otro.Abrir($"{pagina}/Index?id={NuevaSolicitud()}");
        // The download is posted by id; its content type must follow the .pdf extension and its
        // file name must be the stored one.
        var descarga = usuario.Publicar($"{pagina}/DescargarArchivo", ("dsa_iddocumento", documento.Id));
        Assert.Equal(segundo, descarga.Content.ReadAsByteArrayAsync().Result);
        Assert.Equal("application/pdf", descarga.Content.Headers.ContentType.MediaType);
        Assert.Equal("segundo.pdf.pdf", descarga.Content.Headers.ContentDisposition.FileName);

        string primero = filas.Single(f => f.Nombre.StartsWith("un_")).Id;
        // Deleting answers with the refreshed listing, which must keep the remaining names in the
        // same order.
        var quedan = Filas(usuario.Formulario($"{pagina}/EliminarArchivo", ("dsa_iddocumento", primero)));
        Assert.Equal(esperados.Where(n => !n.StartsWith("un_")), quedan.Select(f => f.Nombre));
        // Once a document is deleted, both downloading and deleting its id must answer 404.
        usuario.Espera = HttpStatusCode.NotFound;
        usuario.Publicar($"{pagina}/DescargarArchivo", ("dsa_iddocumento", primero));
        usuario.Publicar($"{pagina}/EliminarArchivo", ("dsa_iddocumento", primero));
    }

    [Theory]
    [InlineData("Documento", "Subir")]
    [InlineData("RegistroSanitario", "Index")]
    public void SinArchivoVuelveALaPaginaDeOrigenConElAviso(string pagina, string accion)
    {
        var usuario = new Navegador();
        usuario.Abrir($"{pagina}/{accion}?id={NuevaSolicitud()}");
        var respuesta = usuario.Subir(pagina, "", new byte[0], Fechas(pagina, "2020-01-01"));
        // The page reached is the one the Referer named, here {pagina}/{accion}; AbsolutePath
        // drops the ?id= query before comparing.
        Assert.Equal($"/ProyectoCarga/{pagina}/{accion}", respuesta.RequestMessage.RequestUri.AbsolutePath);
        Assert.Contains(Aviso, Texto(respuesta));
    }

    [Fact]
    public void Concentraciones()
    {
        Navegador usuario = new Navegador(), otro = new Navegador { Espera = HttpStatusCode.BadRequest };
        // Without a request chosen in its session, this post must be refused with 400.
        otro.Publicar("Concentracion/SubirConcentracion", ("principio_Activo", "Zinc"), ("concentracion", "1 mg"));
        usuario.Abrir($"Concentracion/Index?id={NuevaSolicitud()}");
        otro.Abrir($"Concentracion/Index?id={NuevaSolicitud()}");
        usuario.Formulario("Concentracion/SubirConcentracion", ("principio_Activo", "Zinc"), ("concentracion", "5 mg"));
        usuario.Formulario("Concentracion/SubirConcentracion", ("principio_Activo", "Acido ascorbico"), ("concentracion", "500 mg"));
        var filas = Concentracion(usuario.Formulario("Concentracion/SubirConcentracion", ("principio_Activo", "Zinc"), ("concentracion", "10 mg")));
        // The expected order matches comparing ingredient then concentration as text: Zinc 10 mg
        // comes before Zinc 5 mg because '1' sorts before '5'.
        Assert.Equal(new[] { "Acido ascorbico 500 mg", "Zinc 10 mg", "Zinc 5 mg" }, filas.Select(f => f.Item2));

        otro.Abrir($"Concentracion/Index?id={NuevaSolicitud()}");
        // filas[1] is Zinc 10 mg; it is deleted here, and a second delete of the same id must
        // answer 404.
        var quedan = Concentracion(usuario.Formulario("Concentracion/EliminarConcentracion", ("id_concentracion", filas[1].Item1)));
        Assert.Equal(new[] { "Acido ascorbico 500 mg", "Zinc 5 mg" }, quedan.Select(f => f.Item2));
        usuario.Espera = HttpStatusCode.NotFound;
        usuario.Publicar("Concentracion/EliminarConcentracion", ("id_concentracion", filas[1].Item1));
    }

    /// <summary>
    /// Each pair is (id_concentracion, ingredient and concentration joined by a space), read from
    /// the two cells just before the hidden id input.
    /// </summary>
    static List<(string, string)> Concentracion(string html) => Regex.Matches(html,
            @"<td>(.*?)</td>\s*<td>(.*?)</td>.*?name=""id_concentracion"" value=""(\d+)""", RegexOptions.Singleline)
        .Select(m => (m.Groups[3].Value, m.Groups[1].Value + " " + m.Groups[2].Value)).ToList();

    [Fact]
    public void PlantillaDelModulo()
    {
        var usuario = new Navegador();
        // A unique name picks out this upload, which is expected back with its extension doubled,
        // e.g. plantilla1a2b3c4d.xlsx.xlsx.
        string nombre = "plantilla" + Guid.NewGuid().ToString("N").Substring(0, 8);
        byte[] datos = Encoding.UTF8.GetBytes(nombre);
        usuario.Abrir($"Documento/Index?id={NuevaSolicitud()}");
        usuario.Subir("Documento", nombre + ".xlsx", datos);

        // A document uploaded through Documento is expected in the CREACION listing, which must
        // hold exactly one row and no delete form.
        string html = usuario.Abrir("DescargaPlantilla/Index?id=CREACION");
        var plantilla = Assert.Single(Filas(html));
        Assert.Equal(nombre + ".xlsx.xlsx", plantilla.Nombre);
        Assert.DoesNotContain("EliminarArchivo", html);
        // Another session choosing OTRO must not change what usuario downloads.
        new Navegador().Abrir("DescargaPlantilla/Index?id=OTRO");
        var descarga = usuario.Publicar("DescargaPlantilla/DescargarArchivo", ("dsa_iddocumento", plantilla.Id));
        Assert.Equal(datos, descarga.Content.ReadAsByteArrayAsync().Result);
        // The content type is expected to follow the .xlsx extension as application/xlsx.
        Assert.Equal("application/xlsx", descarga.Content.Headers.ContentType.MediaType);
        Assert.Contains("name=\"Archivo\"", usuario.Abrir("DescargaPlantilla/Subir"));
    }
}
