/*
 * Handles the sanitary registration documents attached to one request, whose id arrives in the
 * query string when Index is called. Index saves that id in session, reads up to ten matching rows
 * from the database and caches them in session as well. SubirArchivo inserts a new row under the
 * saved id and redirects back to Index. DescargarArchivo and EliminarArchivo find their document
 * only in the cached list, so Index must have run in the same session first. The request id and
 * the document list are the only state these actions share.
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
    public class RegistroSanitarioController : Controller
    {
        //Cadena de conexión a la BD EasyGestionEmpresarial
        private static string cadena = System.Configuration.ConfigurationManager.ConnectionStrings["EasyGestionEmpresarial"].ConnectionString;

        //Subir
        public ActionResult Subir()
        {
            return View();
        }

        //Lista de documentos de la sesión del usuario
        private List<tbl_DocumentosSolicitudArticulos> ListaSesion()
        {
            // Returns an empty list when Index has not stored one yet, so later lookups find
            // nothing instead of failing on null.
            return Session["RegistroSanitario_lista"] as List<tbl_DocumentosSolicitudArticulos> ?? new List<tbl_DocumentosSolicitudArticulos>();
        }

        /// <summary>
        /// Every visit replaces both session values, so the download and delete actions afterwards
        /// only see documents of the most recently opened request.
        /// </summary>
        public ActionResult Index()
        {
            List<tbl_DocumentosSolicitudArticulos> olista = new List<tbl_DocumentosSolicitudArticulos>();
            //Nos vamos a traer el documento enviado desde linea comercial a traves del query string
            string id = Request.QueryString["id"];
            // Stored even when the query string has no id. In that case the upload action later
            // rejects the request with a 400 error.
            Session["RegistroSanitario_id"] = id;

            using (SqlConnection oconexion = new SqlConnection(cadena))
            {
                // Only rows with document type 1 for this request are read, newest start date
                // first, and at most ten of them.
                SqlCommand cmd = new SqlCommand("SELECT TOP(10) * FROM [ppr].[tbl_DocumentosSolicitudArticulos] WITH(NOLOCK) WHERE dsa_idtipodocumento = '1' AND dsa_idsolicitud=@dsa_idsolicitud ORDER BY dsa_fechainicio DESC", oconexion);
                // A missing id is sent as DBNull, so the equality test matches no row and the view
                // gets an empty list.
                cmd.Parameters.AddWithValue("@dsa_idsolicitud", (object)id ?? DBNull.Value);
                cmd.CommandType = System.Data.CommandType.Text;

                oconexion.Open();

                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // Every date column must be non-null, because Convert.ToDateTime throws on
                        // DBNull. A null file column becomes a null byte array through the as
                        // cast.
                        olista.Add(new tbl_DocumentosSolicitudArticulos
                        {
                            dsa_iddocumento = Convert.ToInt32(dr["dsa_iddocumento"]),
                            dsa_idtipoproducto = Convert.ToInt32(dr["dsa_idtipoproducto"]),
                            dsa_idsolicitud = dr["dsa_idsolicitud"].ToString(),
                            dsa_codigodocumento = dr["dsa_codigodocumento"].ToString(),
                            dsa_fechainicio = Convert.ToDateTime(dr["dsa_fechainicio"]),
                            dsa_fechafin = Convert.ToDateTime(dr["dsa_fechafin"]),
                            dsa_fechaextension = Convert.ToDateTime(dr["dsa_fechaextension"]),
                            dsa_nombrearchivo = dr["dsa_nombrearchivo"].ToString(),
                            dsa_tipoarchivo = dr["dsa_tipoarchivo"].ToString(),
                            dsa_dataarchivo = dr["dsa_dataarchivo"] as byte[],
                            dsa_modulo = dr["dsa_modulo"].ToString(),
                            dsa_idtipodocumento = Convert.ToInt32(dr["dsa_idtipodocumento"])
                        });
                    }
                }
                cmd.ExecuteNonQuery();
            }

            // The cached list includes each file's bytes, so later downloads are served from
            // session without another query.
            Session["RegistroSanitario_lista"] = olista;
            return View(olista);
        }

        //Método de subir el archivo
        [HttpPost]
        public ActionResult SubirArchivo(HttpPostedFileBase Archivo, DateTime txtFechaInicio, DateTime txtFechaFin, DateTime txtFechaExtension, string txtCodigoDocumento)
        {
            // Archivo is null when the form is posted without a chosen file.
            if (Archivo == null)
            {
                TempData["MensajeAlerta"] = "Cargue un documento por favor en el boton *Seleccionar archivo*";
                return Redirect(Request.UrlReferrer.ToString());
            }
            else
            {
                //Variables a guardar
                string id = Session["RegistroSanitario_id"] as string;
                // Uploads need the request id saved by Index. Without it there is nothing to
                // attach the file to.
                if (id == null) throw new HttpException(400, "No hay una solicitud abierta");
                ///Esta variable es el id del documento de acuerdo a la lista: 1 REGISTRO SANITARIO, 2 CERTIFICADO ANALISIS, 3 AUTORIZACION IMPORTACION, 4 CERTIFICADO FABRICACION
                long idtipoproducto = 1;
                //Codigo de documento despues de registrar.
                string filecodigo = txtCodigoDocumento;
                //FechaInicio
                DateTime fileinicio = txtFechaInicio;
                //FechaFin
                DateTime filefin = txtFechaFin;
                //FechaExtension
                DateTime fileextension = txtFechaExtension;
                //Nombre archivo
                string filename = Archivo.FileName.Substring(0, Math.Min(Archivo.FileName.Length, 30));
                //Modulo
                string filemodulo = "CREACION";
                //Estado del documento 1 es activo
                long idtipodocumento = 1;
                //Tipo de archivo
                string filetipoarchivo = Path.GetExtension(Archivo.FileName);
                //Para la data
                MemoryStream target = new MemoryStream();
                // The whole upload is buffered in memory, because the insert sends the file
                // contents as a single byte-array parameter.
                Archivo.InputStream.CopyTo(target);
                byte[] files_dataarchivo = target.ToArray();
                //Realizamos el SqlCommand para insertar
                using (SqlConnection oconexion = new SqlConnection(cadena))
                {
                    // dsa_iddocumento is not in the column list, so its value comes from the
                    // database.
                    SqlCommand cmd = new SqlCommand("INSERT INTO [ppr].[tbl_DocumentosSolicitudArticulos] (dsa_idtipoproducto,dsa_idsolicitud,dsa_codigodocumento,dsa_fechainicio,dsa_fechafin,dsa_fechaextension,dsa_nombrearchivo,dsa_tipoarchivo,dsa_dataarchivo,dsa_modulo,dsa_idtipodocumento) " +
                        "values(@dsa_idtipoproducto,@dsa_idsolicitud,@dsa_codigodocumento,@dsa_fechainicio,@dsa_fechafin,@dsa_fechaextension,@dsa_nombrearchivo,@dsa_tipoarchivo,@dsa_dataarchivo,@dsa_modulo,@dsa_idtipodocumento)", oconexion);
                    cmd.Parameters.AddWithValue("@dsa_idtipoproducto", idtipoproducto);
                    cmd.Parameters.AddWithValue("@dsa_idsolicitud", id);
                    cmd.Parameters.AddWithValue("@dsa_codigodocumento", filecodigo);
                    cmd.Parameters.AddWithValue("@dsa_fechainicio", fileinicio);
                    cmd.Parameters.AddWithValue("@dsa_fechafin", filefin);
                    cmd.Parameters.AddWithValue("@dsa_fechaextension", fileextension);
                    cmd.Parameters.AddWithValue("@dsa_nombrearchivo", filename);
                    cmd.Parameters.AddWithValue("@dsa_tipoarchivo", filetipoarchivo);
                    cmd.Parameters.AddWithValue("@dsa_dataarchivo", files_dataarchivo);
                    cmd.Parameters.AddWithValue("@dsa_modulo", filemodulo);
                    cmd.Parameters.AddWithValue("@dsa_idtipodocumento", idtipodocumento);

                    cmd.CommandType = System.Data.CommandType.Text;
                    oconexion.Open();
                    cmd.ExecuteNonQuery();
                }
                // Redirecting to Index reloads the list from the database, so the new document
                // appears in the view and in the session cache.
                string direccion = "~/RegistroSanitario/index?id=" + id;
                return Redirect(direccion);
            }
        }

        [HttpPost]
        public FileResult DescargarArchivo(int dsa_iddocumento)
        {
            // Searches only the session cache, so an id that was not listed for the current
            // request returns 404.
            tbl_DocumentosSolicitudArticulos objeto = ListaSesion().Where(a => a.dsa_iddocumento == dsa_iddocumento).FirstOrDefault();
            if (objeto == null) throw new HttpException(404, "Documento no encontrado");
            string fileName = objeto.dsa_nombrearchivo + objeto.dsa_tipoarchivo;
            // The content type is built from the stored extension, for example ".pdf" gives
            // "application/pdf".
            return File(objeto.dsa_dataarchivo, "application/" + objeto.dsa_tipoarchivo.Replace(".", ""), fileName);
        }

        //Eliminar archivo
        [HttpPost]
        public ActionResult EliminarArchivo(int dsa_iddocumento)
        {
            // Checking the cache first limits deletion to documents listed for the current
            // request. Any other id stops here with a 404.
            tbl_DocumentosSolicitudArticulos objeto = ListaSesion().Where(a => a.dsa_iddocumento == dsa_iddocumento).FirstOrDefault();
            if (objeto == null) throw new HttpException(404, "Documento no encontrado");

            string MdsaID = objeto.dsa_iddocumento.ToString();
            using (SqlConnection oconexion = new SqlConnection(cadena))
            {
                // The table is named with its database here, unlike the other queries, which rely
                // on the connection's default database.
                SqlCommand cmd = new SqlCommand("DELETE [EasygestionEmpresarial].[ppr].[tbl_DocumentosSolicitudArticulos] WHERE dsa_iddocumento=@dsa_iddocumento", oconexion);
                cmd.Parameters.AddWithValue("@dsa_iddocumento", MdsaID);
                cmd.CommandType = System.Data.CommandType.Text;
                oconexion.Open();
                cmd.ExecuteNonQuery();
            }

            // Returning to Index rebuilds the cached list, so the deleted document can no longer
            // be downloaded from session.
            string Direccionar = "~/RegistroSanitario/index?id=" + (Session["RegistroSanitario_id"] as string);
            return Redirect(Direccionar);


        }

    }
}
