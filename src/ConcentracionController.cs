/*
 * Lists, adds and deletes the active-ingredient and concentration rows in tbl_OtraConcentracion
 * for one request id. Index must run first in a session, because it saves two things there: the id
 * from the query string and the rows it read. The other two actions depend on both.
 * SubirConcentracion inserts a row under the saved id, and EliminarConcentracion deletes only a
 * row that is in the saved list. Each of them then redirects back to Index, which reloads the id
 * and the list.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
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
    public class ConcentracionController : Controller
    {
        private static string cadena = System.Configuration.ConfigurationManager.ConnectionStrings["EasyGestionEmpresarial"].ConnectionString;
        /// <summary>
        /// The getter returns the list kept in session, or a fresh list that is not stored when
        /// none exists. Items added to that fresh list are never kept, so only a list assigned
        /// through the setter builds up across Add calls.
        /// </summary>
        private List<tbl_OtraConcentracion> olista { get { return Session["Concentracion_lista"] as List<tbl_OtraConcentracion> ?? new List<tbl_OtraConcentracion>(); } set { Session["Concentracion_lista"] = value; } }
        private string variante { get { return Session["Concentracion_id"] as string; } set { Session["Concentracion_id"] = value; } }

        public ActionResult Index()
        {
            // Assigning first puts an empty list into session. The Add calls below then change the
            // stored list, and rows cached for an earlier id are dropped even when this query
            // returns nothing.
            olista = new List<tbl_OtraConcentracion>();

            // Obtener el valor del argumento "id" de la URL
            string query = Request.QueryString["id"];

            variante = query;


            using (SqlConnection cn = new SqlConnection(cadena))
            {
                SqlCommand cmd = new SqlCommand("SELECT TOP (1000) * FROM [EasygestionEmpresarial].[ppr].[tbl_OtraConcentracion] WITH (NOLOCK) WHERE sa_idsolicitud=@sa_idsolicitud ORDER BY sa_principioActivo , sa_concentracion", cn);
                // A missing id is sent as an empty string so the parameter always has a value. It
                // then matches only rows whose sa_idsolicitud is empty.
                cmd.Parameters.AddWithValue("@sa_idsolicitud", query ?? "");
                cmd.CommandType = CommandType.Text;
                cn.Open();

                using (SqlDataReader rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                       tbl_OtraConcentracion model = new tbl_OtraConcentracion();

                        model.id_concentracion = Convert.ToInt32(rd["id_concentracion"]);
                        model.sa_idsolicitud = rd["sa_idsolicitud"].ToString();
                        model.sa_principioActivo = rd["sa_principioActivo"].ToString();
                        model.sa_concentracion = rd["sa_concentracion"].ToString();

                        olista.Add(model);
                    }
                }
                cmd.ExecuteNonQuery();
            }

            return View(olista);
        }

        public ActionResult SubirConcentracion(string principio_Activo, string concentracion)
        {
            string sa_idsolicitud = variante;
            // Session holds no id until Index has run, so calling this first fails with HTTP 400
            // before anything is inserted.
            if (sa_idsolicitud == null) throw new HttpException(400, "No hay una solicitud abierta");

            using (SqlConnection cn = new SqlConnection(cadena))
            {
                SqlCommand cmd = new SqlCommand("INSERT INTO [ppr].[tbl_OtraConcentracion] (sa_idsolicitud,sa_principioActivo,sa_concentracion) VALUES(@sa_idsolicitud, @sa_principioActivo, @sa_concentracion)", cn);

                cmd.Parameters.AddWithValue("@sa_idsolicitud", sa_idsolicitud);
                cmd.Parameters.AddWithValue("@sa_principioActivo", principio_Activo);
                cmd.Parameters.AddWithValue("@sa_concentracion", concentracion);
                cmd.CommandType = CommandType.Text;

                cn.Open();
                cmd.ExecuteNonQuery();
            }

            // The redirect passes the saved id back to Index, which reloads the list so the new
            // row can be deleted later.
            string url = "~/Concentracion/index?id=" + variante;
            return Redirect(url);
        }

        [HttpPost]
        public ActionResult EliminarConcentracion(int id_concentracion)
        {
            // The lookup runs against the session list, so only rows that Index loaded for the
            // current request can be deleted. Any other id, or a session where Index never ran,
            // gives 404.
            var EliminarConce = olista.Where(a => a.id_concentracion == id_concentracion).FirstOrDefault();
            if (EliminarConce == null) throw new HttpException(404, "Concentracion no encontrada");
            String dsa_id = EliminarConce.id_concentracion.ToString();

            using (SqlConnection cn = new SqlConnection(cadena))
            {
                SqlCommand cmd = new SqlCommand("DELETE [EasygestionEmpresarial].[ppr].[tbl_OtraConcentracion] WHERE id_concentracion=@id_concentracion", cn);
                cmd.Parameters.AddWithValue("@id_concentracion", dsa_id);
                cmd.CommandType = CommandType.Text;
                cn.Open();
                cmd.ExecuteNonQuery();
            }

            string url = "~/Concentracion/index?id=" + variante;
            return Redirect(url);
        }
    }
}
