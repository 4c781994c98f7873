/*
 * Manages the files of document type 7 that are attached to one request id in
 * tbl_DocumentosSolicitudArticulos. Index saves the id from the query string and up to ten of the
 * newest type-7 rows in session state. SubirArchivo uses that saved id to insert an uploaded file.
 * DescargarArchivo and EliminarArchivo accept only document ids that are in the saved list. Both
 * SubirArchivo and EliminarArchivo redirect back to Index with the saved id, which reloads the
 * list the other actions check against. Subir only renders its view.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Razor;
using ProyectoCarga.Models;

namespace ProyectoCarga.Controllers
{
    public class DocumentoController : Controller
    {
        private static string cadena = System.Configuration.ConfigurationManager.ConnectionStrings["EasyGestionEmpresarial"].ConnectionString;
        /// <summary>
        /// Reads fall back to a new list that is never stored. Only a list assigned through the
        /// setter persists between requests and collects Add calls.
        /// </summary>
        private List<tbl_DocumentosSolicitudArticulos> olista { get { return Session["Documento_lista"] as List<tbl_DocumentosSolicitudArticulos> ?? new List<tbl_DocumentosSolicitudArticulos>(); } set { Session["Documento_lista"] = value; } }
        /// <summary>
        /// The request id saved by Index. It is null in a session that has not visited Index, and
        /// SubirArchivo checks for that.
        /// </summary>
        private string variante { get { return Session["Documento_id"] as string; } set { Session["Documento_id"] = value; } }

        public ActionResult Subir()
        {
            return View();
        }

        public ActionResult Index()
        {
            // Replacing the list before the query drops rows cached for a previous id, and it lets
            // the loop add into the stored list.
            olista = new List<tbl_DocumentosSolicitudArticulos>();

            // Obtener el valor del argumento "id" de la URL
            string query = Request.QueryString["id"];

            variante = query;


            using (SqlConnection cn = new SqlConnection(cadena))
            {
                // The type 7 filter pairs with the type SubirArchivo writes, so uploads from this
                // controller appear here. TOP(10) with the date order keeps only the ten newest.
                SqlCommand cmd = new SqlCommand("SELECT TOP(10) * FROM [ppr].[tbl_DocumentosSolicitudArticulos] WITH(NOLOCK) WHERE dsa_idtipodocumento = '7' AND dsa_idsolicitud=@dsa_idsolicitud ORDER BY dsa_fechainicio DESC", cn);
                // A missing id is sent as an empty string so the parameter has a value. It matches
                // only rows with an empty request id.
                cmd.Parameters.AddWithValue("@dsa_idsolicitud", query ?? "");
                cmd.CommandType = CommandType.Text;
                cn.Open();

                using (SqlDataReader rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        tbl_DocumentosSolicitudArticulos models = new tbl_DocumentosSolicitudArticulos();

                        // ToString maps NULL text columns to an empty string, and the as cast maps
                        // NULL file data to null. The Convert calls need non-NULL integer and date
                        // values.
                        models.dsa_iddocumento = Convert.ToInt32(rd["dsa_iddocumento"]);
                        models.dsa_idtipoproducto = Convert.ToInt32(rd["dsa_idtipoproducto"]);
                        models.dsa_idsolicitud = rd["dsa_idsolicitud"].ToString();
                        models.dsa_codigodocumento = rd["dsa_codigodocumento"].ToString();
                        models.dsa_fechainicio = Convert.ToDateTime(rd["dsa_fechainicio"]);
                        models.dsa_fechafin = Convert.ToDateTime(rd["dsa_fechafin"]);
                        models.dsa_fechaextension = Convert.ToDateTime(rd["dsa_fechaextension"]);
                        models.dsa_nombrearchivo = rd["dsa_nombrearchivo"].ToString();
                        models.dsa_tipoarchivo = rd["dsa_tipoarchivo"].ToString();
                        models.dsa_dataarchivo = rd["dsa_dataarchivo"] as byte[];
                        models.dsa_modulo = rd["dsa_modulo"].ToString();
                        models.dsa_idtipodocumento = Convert.ToInt32(rd["dsa_idtipodocumento"]);

                        olista.Add(models);
                    }
                }
                cmd.ExecuteNonQuery();
            }

            return View(olista);
        }


        [HttpPost]
        public ActionResult SubirArchivo(HttpPostedFileBase Archivo)
        {
            // A post without a file stores an alert for the next request and returns to the page
            // the form came from. The database is not touched.
            if (Archivo == null)
            {
                TempData["MensajeAlerta"] = "Cargue un documento por favor en el boton *Seleccionar archivo*";
                // Redirigir a la misma página de origen
                return Redirect(Request.UrlReferrer.ToString());
            }

            string dsa_idsolicitud = variante;
            // Without an earlier Index in this session there is no request id, and the upload is
            // refused with 400.
            if (dsa_idsolicitud == null) throw new HttpException(400, "No hay una solicitud abierta");
            int dsa_idtipoproducto = 1;
            string dsa_codigodocumento = "";
            // All three dates get the upload time. Index sorts on dsa_fechainicio, so the new file
            // lists first.
            DateTime dsa_fechainicio = DateTime.Now;
            DateTime dsa_fechafin = DateTime.Now;
            DateTime dsa_fechaextension = DateTime.Now;
            // The stored name keeps at most 30 characters of the client file name: a 45-character
            // name keeps its first 30, and a 12-character name stays whole. The extension is read
            // from the full name, so cutting the name does not lose it.
            string dsa_nombrearchivo = Archivo.FileName.Substring(0, Math.Min(Archivo.FileName.Length, 30));
            string dsa_modulo = "CREACION";
            // Type 7 matches the Index filter, so the inserted row shows up after the redirect.
            int dsa_idtipodocumento = 7;

            string dsa_tipoarchivo = Path.GetExtension(Archivo.FileName);
            // The whole upload is buffered in memory and written as one binary parameter.
            MemoryStream ms = new MemoryStream();
            Archivo.InputStream.CopyTo(ms);
            byte[] dsa_dataarchivo = ms.ToArray();

            using (SqlConnection cn = new SqlConnection(cadena))
            {
                SqlCommand cmd = new SqlCommand("INSERT INTO [ppr].[tbl_DocumentosSolicitudArticulos] (dsa_idtipoproducto,dsa_idsolicitud,dsa_codigodocumento,dsa_fechainicio,dsa_fechafin,dsa_fechaextension,dsa_nombrearchivo,dsa_tipoarchivo,dsa_dataarchivo,dsa_modulo,dsa_idtipodocumento) values(@dsa_idtipoproducto,@dsa_idsolicitud,@dsa_codigodocumento,@dsa_fechainicio,@dsa_fechafin,@dsa_fechaextension,@dsa_nombrearchivo,@dsa_tipoarchivo,@dsa_dataarchivo,@dsa_modulo,@dsa_idtipodocumento)", cn);
                cmd.Parameters.AddWithValue("@dsa_idtipoproducto", dsa_idtipoproducto);
                cmd.Parameters.AddWithValue("@dsa_idsolicitud", dsa_idsolicitud);
                cmd.Parameters.AddWithValue("@dsa_codigodocumento", dsa_codigodocumento);
                cmd.Parameters.AddWithValue("@dsa_fechainicio", dsa_fechainicio);
                cmd.Parameters.AddWithValue("@dsa_fechafin", dsa_fechafin);
                cmd.Parameters.AddWithValue("@dsa_fechaextension", dsa_fechaextension);
                cmd.Parameters.AddWithValue("@dsa_nombrearchivo", dsa_nombrearchivo);
                cmd.Parameters.AddWithValue("@dsa_tipoarchivo", dsa_tipoarchivo);
                cmd.Parameters.AddWithValue("@dsa_dataarchivo", dsa_dataarchivo);
                cmd.Parameters.AddWithValue("@dsa_modulo", dsa_modulo);
                cmd.Parameters.AddWithValue("@dsa_idtipodocumento", dsa_idtipodocumento);
                cmd.CommandType = CommandType.Text;

                cn.Open();
                cmd.ExecuteNonQuery();
            }

            // Redirecting to Index with the saved id reloads the session list. That reload is what
            // makes the new document available for download and deletion.
            string url = "~/Documento/index?id=" + variante;
            return Redirect(url);
        }

        [HttpPost]
        public FileResult DescargarArchivo(int dsa_iddocumento)
        {
            // Downloads are limited to documents listed by the last Index in this session. Other
            // ids give 404.
            var Archivo = olista.Where(a => a.dsa_iddocumento == dsa_iddocumento).FirstOrDefault();
            if (Archivo == null) throw new HttpException(404, "Documento no encontrado");

            string nombreArchivo = Archivo.dsa_nombrearchivo + Archivo.dsa_tipoarchivo;

            // The MIME type is "application/" plus the extension without its dot, so ".docx" gives
            // "application/docx". The name sent is the stored name followed by the extension.
            return File(Archivo.dsa_dataarchivo, "application/" + Archivo.dsa_tipoarchivo.Replace(".", ""), nombreArchivo);
        }

        [HttpPost]
        public ActionResult EliminarArchivo(int dsa_iddocumento)
        {
            // Only a document present in the session list can be deleted, which ties deletion to
            // the request last opened in Index. Other ids give 404.
            var EliminarArchivo = olista.Where(a => a.dsa_iddocumento == dsa_iddocumento).FirstOrDefault();
            if (EliminarArchivo == null) throw new HttpException(404, "Documento no encontrado");
            String dsa_id = EliminarArchivo.dsa_iddocumento.ToString();

            using (SqlConnection cn = new SqlConnection(cadena))
            {
                SqlCommand cmd = new SqlCommand("DELETE [EasygestionEmpresarial].[ppr].[tbl_DocumentosSolicitudArticulos] WHERE dsa_iddocumento=@dsa_iddocumento", cn);
                cmd.Parameters.AddWithValue("@dsa_iddocumento", dsa_id);
                cmd.CommandType = CommandType.Text;
                cn.Open();
                cmd.ExecuteNonQuery();
            }

            // Returning to Index reloads the list, so the deleted id no longer passes the lookups
            // above.
            string url = "~/Documento/index?id=" + variante;
            return Redirect(url);
        }
    }
}
