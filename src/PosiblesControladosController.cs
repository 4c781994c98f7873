/*
 * Manages the type 19 documents tied to one request in ppr.tbl_DocumentosSolicitudArticulos: it
 * lists, uploads, downloads and deletes them. Index is the required first step in a session. It
 * saves the request id from the query string and up to ten matching rows under session keys
 * prefixed PosiblesControlados_. SubirArchivo uses that saved id for each inserted row.
 * DescargarArchivo and EliminarArchivo accept only document ids found among the saved rows and
 * answer 404 otherwise. After either change the user returns to Index with the same id, rebuilding
 * the saved rows.
 */
using ProyectoCarga.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace ProyectoCarga.Controllers
{
    public class PosiblesControladosController : Controller
    {
        static string cadena = System.Configuration.ConfigurationManager.ConnectionStrings["EasyGestionEmpresarial"].ConnectionString;
        /// <summary>
        /// Rows loaded by the last Index call in this session. With no stored value, the getter
        /// gives a new empty list that is not kept, so lookups return nothing. After Index sets it,
        /// the getter yields the stored object, so Index's Add calls land in session.
        /// </summary>
        List<tbl_DocumentosSolicitudArticulos> olista { get { return Session["PosiblesControlados_lista"] as List<tbl_DocumentosSolicitudArticulos> ?? new List<tbl_DocumentosSolicitudArticulos>(); } set { Session["PosiblesControlados_lista"] = value; } }
        string variante { get { return Session["PosiblesControlados_id"] as string; } set { Session["PosiblesControlados_id"] = value; } }
        public ActionResult Subir()
        {
            return View();
        }

        public ActionResult Index()
        {
            olista = new List<tbl_DocumentosSolicitudArticulos>();
            string code = Request.QueryString["id"];
            // Written even when null, which means an Index visit without an id makes the next
            // upload fail with a 400.
            variante = code;
            using (SqlConnection conn = new SqlConnection(cadena))
            {
                // Reads at most ten type 19 rows of this request, newest start date first. Rows
                // beyond those ten are not cached and so cannot be downloaded or deleted here.
                SqlCommand query = new SqlCommand("SELECT TOP(10) * FROM [ppr].[tbl_DocumentosSolicitudArticulos] WITH(NOLOCK) WHERE dsa_idtipodocumento = '19' AND dsa_idsolicitud=@dsa_idsolicitud ORDER BY dsa_fechainicio DESC", conn);
                // Uses an empty string for a missing id because a null parameter value counts as
                // not supplied and makes the command fail.
                query.Parameters.AddWithValue("@dsa_idsolicitud", code ?? "");

                query.CommandType = System.Data.CommandType.Text;
                conn.Open();
                using (SqlDataReader dr = query.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        tbl_DocumentosSolicitudArticulos tlista = new tbl_DocumentosSolicitudArticulos();
                        tlista.dsa_iddocumento = Convert.ToInt32(dr["dsa_iddocumento"]);
                        tlista.dsa_idtipoproducto = Convert.ToInt32(dr["dsa_idtipoproducto"]);
                        tlista.dsa_idsolicitud = dr["dsa_idsolicitud"].ToString();
                        tlista.dsa_codigodocumento = dr["dsa_codigodocumento"].ToString();
                        // Convert throws when a date or integer column holds NULL, failing the
                        // whole listing. The file column is read with as, so a NULL there yields a
                        // null array.
                        tlista.dsa_fechainicio = Convert.ToDateTime(dr["dsa_fechainicio"]);
                        tlista.dsa_fechafin = Convert.ToDateTime(dr["dsa_fechafin"]);
                        tlista.dsa_fechaextension = Convert.ToDateTime(dr["dsa_fechaextension"]);
                        tlista.dsa_nombrearchivo = dr["dsa_nombrearchivo"].ToString();
                        tlista.dsa_tipoarchivo = dr["dsa_tipoarchivo"].ToString();
                        tlista.dsa_dataarchivo = dr["dsa_dataarchivo"] as byte[];
                        tlista.dsa_modulo = dr["dsa_modulo"].ToString();
                        tlista.dsa_idtipodocumento = Convert.ToInt32(dr["dsa_idtipodocumento"]);
                        olista.Add(tlista);
                    }
                }

                query.ExecuteNonQuery();
            }
            return View(olista);
        }

        /// <summary>
        /// Writes the posted file as a type 19 row for the request saved by Index. A request
        /// without a file gets a TempData alert and a redirect to the referring page.
        /// </summary>
        [HttpPost]
        public ActionResult SubirArchivo(HttpPostedFileBase Archivo)
        {
            if (Archivo == null)
            {
                TempData["MensajeAlerta"] = "Cargue un documento por favor en el boton *Seleccionar archivo*";
                return Redirect(Request.UrlReferrer.ToString());
            }
            else
            {
                string variabledocu = variante;
                if (variabledocu == null) throw new HttpException(400, "No hay una solicitud abierta");
                int variabletip = 1;
                string variabledoc = "";
                var variabletiemp = DateTime.Now;
                var variabletiempfin = DateTime.Now;
                var variabletiempext = DateTime.Now;
                // Cuts the client file name to its first 30 characters. A 15-character name is
                // unchanged, while a 60-character name keeps 30 and may lose the extension. The
                // extension is also stored alone in dsa_tipoarchivo.
                string variablenombre = Archivo.FileName.Substring(0, Math.Min(Archivo.FileName.Length, 30));
                string variablemodulo = "CREACION";
                int variableidtipodoc = 19;
                string variabletipo = Path.GetExtension(Archivo.FileName);
                MemoryStream target = new MemoryStream();
                Archivo.InputStream.CopyTo(target);
                byte[] data = target.ToArray();
                using (SqlConnection conn = new SqlConnection(cadena))
                {
                    SqlCommand query = new SqlCommand("INSERT INTO [ppr].[tbl_DocumentosSolicitudArticulos] (dsa_idtipoproducto,dsa_idsolicitud,dsa_codigodocumento,dsa_fechainicio,dsa_fechafin,dsa_fechaextension,dsa_nombrearchivo,dsa_tipoarchivo,dsa_dataarchivo,dsa_modulo,dsa_idtipodocumento) values(@dsa_idtipoproducto,@dsa_idsolicitud,@dsa_codigodocumento,@dsa_fechainicio,@dsa_fechafin,@dsa_fechaextension,@dsa_nombrearchivo,@dsa_tipoarchivo,@dsa_dataarchivo,@dsa_modulo,@dsa_idtipodocumento)", conn);


                    query.Parameters.AddWithValue("@dsa_idtipoproducto", variabletip);
                    query.Parameters.AddWithValue("@dsa_idsolicitud", variabledocu);
                    query.Parameters.AddWithValue("@dsa_codigodocumento", variabledoc);
                    query.Parameters.AddWithValue("@dsa_fechainicio", variabletiemp);
                    query.Parameters.AddWithValue("@dsa_fechafin", variabletiempfin);
                    query.Parameters.AddWithValue("@dsa_fechaextension", variabletiempext);
                    query.Parameters.AddWithValue("@dsa_nombrearchivo", variablenombre);
                    query.Parameters.AddWithValue("@dsa_tipoarchivo", variabletipo);
                    query.Parameters.AddWithValue("@dsa_dataarchivo", data);
                    query.Parameters.AddWithValue("@dsa_modulo", variablemodulo);
                    query.Parameters.AddWithValue("@dsa_idtipodocumento", variableidtipodoc);
                    query.CommandType = System.Data.CommandType.Text;
                    conn.Open();
                    query.ExecuteNonQuery();
                }
                string url = "~/PosiblesControlados/index?id=" + variante;
                return Redirect(url);

            }
        }
        /// <summary>
        /// Returns a cached document as a file. The stored extension .xlsx, for example, gives
        /// application/xlsx as the content type. The download name appends that extension to the
        /// stored name.
        /// </summary>
        [HttpPost]
        public FileResult DescargarArchivo(int dsa_iddocumento)
        {
            var archivo = olista.Where(a => a.dsa_iddocumento == dsa_iddocumento).FirstOrDefault();
            if (archivo == null) throw new HttpException(404, "Documento no encontrado");
            string s = archivo.dsa_nombrearchivo + archivo.dsa_tipoarchivo;
            return File(archivo.dsa_dataarchivo, "application/" + archivo.dsa_tipoarchivo.Replace(".", ""), s);
        }
        [HttpPost]
        public ActionResult EliminarArchivo(int dsa_iddocumento)
        {
            // Searching the cached list restricts deletion to documents shown for this session's
            // current request. The DELETE that follows filters on the document id alone.
            var archivo = olista.Where(a => a.dsa_iddocumento == dsa_iddocumento).FirstOrDefault();
            if (archivo == null) throw new HttpException(404, "Documento no encontrado");
            string s = archivo.dsa_iddocumento.ToString();
            using (SqlConnection conn = new SqlConnection(cadena))
            {
                SqlCommand query = new SqlCommand("DELETE [EasygestionEmpresarial].[ppr].[tbl_DocumentosSolicitudArticulos] WHERE dsa_iddocumento=@dsa_iddocumento", conn);
                query.Parameters.AddWithValue("@dsa_iddocumento", s);
                query.CommandType = System.Data.CommandType.Text;
                conn.Open();
                query.ExecuteNonQuery();
            }
            string url = "~/PosiblesControlados/index?id=" + variante;
            return Redirect(url);
        }
    }
}
