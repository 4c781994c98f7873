/*
 * Lists, uploads, downloads and deletes file rows tied to one request id in
 * ppr.tbl_DocumentosSolicitudArticulos. Index takes the id from the query string and stores it in
 * session along with the rows it reads. The POST actions rely on that stored state: SubirArchivo
 * inserts under the stored id, and DescargarArchivo and EliminarArchivo accept only document ids
 * found in the stored list. Index must therefore run first in a session, or uploads fail with 400
 * and downloads or deletes fail with 404. Each action that writes redirects back to Index with the
 * same id, which reloads the session list.
 */
using ProyectoCarga.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace ProyectoCarga.Controllers
{
    public class HojaSegController : Controller
    {
        /// <summary>
        /// Read once when the type is initialized. If the named connection string entry is absent,
        /// that initialization fails and every action of this controller fails with it.
        /// </summary>
        private static string cadena = System.Configuration.ConfigurationManager.ConnectionStrings["EasyGestionEmpresarial"].ConnectionString;
        /// <summary>
        /// The session key is prefixed per controller, so each controller keeps its own request id.
        /// The value is null until Index runs.
        /// </summary>
        private string variante { get { return Session["HojaSeg_id"] as string; } set { Session["HojaSeg_id"] = value; } }
        /// <summary>
        /// When the key is absent, the getter returns a fresh list that is never stored, so
        /// anything added to it is lost. Index assigns a list first so that later reads return the
        /// stored instance.
        /// </summary>
        private List<tbl_DocumentosSolicitudArticulos> olista { get { return Session["HojaSeg_lista"] as List<tbl_DocumentosSolicitudArticulos> ?? new List<tbl_DocumentosSolicitudArticulos>(); } set { Session["HojaSeg_lista"] = value; } }
        public ActionResult Subir()
        {
            return View();
        }
        public ActionResult Index()
        {
            // The assignment stores an empty list in session, so each olista.Add below reaches
            // that stored list. It also drops rows kept from an earlier id.
            olista = new List<tbl_DocumentosSolicitudArticulos>();
            String id = Request.QueryString["id"];
            // A missing id is stored as null, and SubirArchivo then rejects uploads with 400.
            variante = id;
            using (SqlConnection conn = new SqlConnection(cadena))
            {
                // Returns at most ten rows for the request, newest dsa_fechainicio first, whatever
                // their dsa_idtipodocumento. NOLOCK reads without taking shared locks.
                SqlCommand cmd = new SqlCommand("SELECT TOP(10) * FROM [ppr].[tbl_DocumentosSolicitudArticulos] WITH(NOLOCK) WHERE dsa_idsolicitud=@dsa_idsolicitud ORDER BY dsa_fechainicio DESC", conn);
                // A null id is sent as an empty string, so it matches only rows whose
                // dsa_idsolicitud is empty.
                cmd.Parameters.AddWithValue("@dsa_idsolicitud", id ?? "");
                cmd.CommandType = CommandType.Text;
                conn.Open();
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        tbl_DocumentosSolicitudArticulos o = new tbl_DocumentosSolicitudArticulos();
                        // On a NULL column, Convert.ToInt32 and Convert.ToDateTime throw, ToString
                        // yields an empty string, and the Byte[] cast below yields null.
                        o.dsa_iddocumento = Convert.ToInt32(rd["dsa_iddocumento"]);
                        o.dsa_idtipoproducto = Convert.ToInt32(rd["dsa_idtipoproducto"]);
                        o.dsa_idsolicitud = rd["dsa_idsolicitud"].ToString();
                        o.dsa_codigodocumento = rd["dsa_codigodocumento"].ToString();
                        o.dsa_fechainicio = Convert.ToDateTime(rd["dsa_fechainicio"]);
                        o.dsa_fechafin = Convert.ToDateTime(rd["dsa_fechafin"]);
                        o.dsa_fechaextension = Convert.ToDateTime(rd["dsa_fechaextension"]);
                        o.dsa_nombrearchivo = rd["dsa_nombrearchivo"].ToString();
                        o.dsa_tipoarchivo = rd["dsa_tipoarchivo"].ToString();
                        // Each row keeps its full file bytes in session. DescargarArchivo serves
                        // those bytes without querying again.
                        o.dsa_dataarchivo = rd["dsa_dataarchivo"] as Byte[];
                        o.dsa_modulo = rd["dsa_modulo"].ToString();
                        o.dsa_idtipodocumento = Convert.ToInt32(rd["dsa_idtipodocumento"]);
                        olista.Add(o);
                    }
                }
                cmd.ExecuteNonQuery();
            }
            return View(olista);
        }
        [HttpPost]
        public ActionResult SubirArchivo(HttpPostedFileBase Archivo, DateTime txtFechaInicio, DateTime txtFechaFin, DateTime txtFechaExtension, string txtCodigoDocumento)
        {
            // When no file was chosen, the alert travels to the next request through TempData and
            // the user goes back to the referring page.
            if (Archivo == null)
            {
                TempData["MensajeAlerta"] = "Cargue un documento por favor en el boton *Seleccionar archivo*";
                return Redirect(Request.UrlReferrer.ToString());
            }
            else
            {

                string dsa_idsolicitud = variante;
                // Null here means Index was not visited in this session.
                if (dsa_idsolicitud == null) throw new HttpException(400, "No hay una solicitud abierta");
                // Uploads from this action always use product type 1, module CREACION and document
                // type -1. The dates and code come from the form.
                int dsa_idtipoproducto = 1;
                string dsa_codigodocumento = txtCodigoDocumento;
                DateTime dsa_fechainicio = txtFechaInicio;
                DateTime dsa_fechafin = txtFechaFin;
                DateTime dsa_fechaextension = txtFechaExtension;
                // Keeps at most the first 30 characters of the client file name. A 40-character
                // name loses its last 10 characters, which can include the extension.
                string dsa_nombrearchivo = Archivo.FileName.Substring(0, Math.Min(Archivo.FileName.Length, 30));
                string dsa_modulo = "CREACION";
                int dsa_idtipodocumento = -1;
                // The extension includes its dot, for example ".pdf", and is empty when the name
                // has none.
                string dsa_tipoarchivo = System.IO.Path.GetExtension(Archivo.FileName);
                System.IO.MemoryStream target = new System.IO.MemoryStream();
                // The whole upload is buffered in memory before the insert.
                Archivo.InputStream.CopyTo(target);
                byte[] dsa_dataarchivo = target.ToArray();

                using (SqlConnection conn = new SqlConnection(cadena))
                {
                    SqlCommand cmd = new SqlCommand("INSERT INTO [ppr].[tbl_DocumentosSolicitudArticulos] (dsa_idtipoproducto,dsa_idsolicitud,dsa_codigodocumento,dsa_fechainicio,dsa_fechafin,dsa_fechaextension,dsa_nombrearchivo,dsa_tipoarchivo,dsa_dataarchivo,dsa_modulo,dsa_idtipodocumento) values(@dsa_idtipoproducto,@dsa_idsolicitud,@dsa_codigodocumento,@dsa_fechainicio,@dsa_fechafin,@dsa_fechaextension,@dsa_nombrearchivo,@dsa_tipoarchivo,@dsa_dataarchivo,@dsa_modulo,@dsa_idtipodocumento)", conn);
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
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }

                // Reloading Index re-queries and replaces the session list, so the new row becomes
                // downloadable if it ranks in the top ten.
                string variable = "~/HojaSeg/index?id=" + variante;
                return Redirect(variable);
            }
        }

        [HttpPost]
        public FileResult DescargarArchivo(int dsa_iddocumento)
        {
            // Searches only the list saved by the last Index, not the database.
            tbl_DocumentosSolicitudArticulos Descargar = olista.Where(a => a.dsa_iddocumento == dsa_iddocumento).FirstOrDefault();
            if (Descargar == null) throw new HttpException(404, "Documento no encontrado");
            string nombreArchivo = Descargar.dsa_nombrearchivo + Descargar.dsa_tipoarchivo;
            // The type is built from the stored extension, so ".pdf" gives "application/pdf". The
            // download name joins the stored name and the extension, so "a.pdf" is served as
            // "a.pdf.pdf".
            return File(Descargar.dsa_dataarchivo, "application/" + Descargar.dsa_tipoarchivo.Replace(".", ""), nombreArchivo);
        }
        [HttpPost]
        public ActionResult EliminarArchivo(int dsa_iddocumento)
        {
            // Only ids shown by the last Index can be deleted. Any other id gets 404 before any
            // SQL runs.
            tbl_DocumentosSolicitudArticulos buscarArchivo = olista.Where(a => a.dsa_iddocumento == dsa_iddocumento).FirstOrDefault();
            if (buscarArchivo == null) throw new HttpException(404, "Documento no encontrado");
            string dsa_id = buscarArchivo.dsa_iddocumento.ToString();

            using (SqlConnection conn = new SqlConnection(cadena))
            {
                SqlCommand cmd1 = new SqlCommand("DELETE [EasygestionEmpresarial].[ppr].[tbl_DocumentosSolicitudArticulos] WHERE dsa_iddocumento=@dsa_iddocumento", conn);
                cmd1.Parameters.AddWithValue("@dsa_iddocumento", dsa_id);
                cmd1.CommandType = CommandType.Text;
                conn.Open();
                cmd1.ExecuteNonQuery();
            }

            // Returning to Index rebuilds the session list, so the deleted row no longer resolves
            // here.
            string variable = "~/HojaSeg/index?id=" + variante;

            return Redirect(variable);
        }
    }
}
