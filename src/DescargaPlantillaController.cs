/*
 * Shows the newest document stored for a module and lets the user download it. Index reads the id
 * query value and matches it against dsa_modulo, not against the request id. It keeps the single
 * newest row by dsa_fechainicio and caches it in session. DescargarArchivo serves file bytes only
 * from that cached row, so Index must run first in the same session. Subir only renders its view.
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
    public class DescargaPlantillaController : Controller
    {
        private static string cadena = System.Configuration.ConfigurationManager.ConnectionStrings["EasyGestionEmpresarial"].ConnectionString;
        private List<tbl_DocumentosSolicitudArticulos> olista { get { return Session["DescargaPlantilla_lista"] as List<tbl_DocumentosSolicitudArticulos> ?? new List<tbl_DocumentosSolicitudArticulos>(); } set { Session["DescargaPlantilla_lista"] = value; } }
        private static string variante;

        public ActionResult Subir()
        {
            return View();
        }

        public ActionResult Index()
        {
            // Storing an empty list first makes the Add calls below go into the session copy and
            // drops whatever an earlier Index cached.
            olista = new List<tbl_DocumentosSolicitudArticulos>();

            // Obtener el valor del argumento "id" de la URL
            string query = Request.QueryString["id"];

            variante = query;


            using (SqlConnection cn = new SqlConnection(cadena))
            {
                // TOP (1) with the descending date order returns at most one row, so the view gets
                // a list of zero or one document.
                SqlCommand cmd = new SqlCommand("SELECT top (1) * FROM [EasygestionEmpresarial].[ppr].tbl_DocumentosSolicitudArticulos WITH (NOLOCK) WHERE dsa_modulo=@dsa_modulo ORDER BY dsa_fechainicio DESC;", cn);
                // An absent id becomes an empty string, which matches only rows whose module value
                // is empty.
                cmd.Parameters.AddWithValue("@dsa_modulo", query ?? "");
                cmd.CommandType = CommandType.Text;
                cn.Open();

                using (SqlDataReader rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        tbl_DocumentosSolicitudArticulos models = new tbl_DocumentosSolicitudArticulos();

                        // NULL handling differs by column. ToString turns NULL text into an empty
                        // string, and the as cast turns NULL file data into null. The Convert
                        // calls need non-NULL values.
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
        public FileResult DescargarArchivo(int dsa_iddocumento)
        {
            // Only the document cached by Index can be downloaded. Another id, or a session where
            // Index never ran, gives 404.
            var Archivo = olista.Where(a => a.dsa_iddocumento == dsa_iddocumento).FirstOrDefault();
            if (Archivo == null) throw new HttpException(404, "Documento no encontrado");

            string nombreArchivo = Archivo.dsa_nombrearchivo + Archivo.dsa_tipoarchivo;

            // The MIME type comes from the stored extension with its dot removed, so ".pdf" gives
            // "application/pdf". The download name is the stored name with that extension
            // appended.
            return File(Archivo.dsa_dataarchivo, "application/" + Archivo.dsa_tipoarchivo.Replace(".", ""), nombreArchivo);
        }

    }
}
