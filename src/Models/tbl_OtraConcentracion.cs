/*
 * Holds one concentration row as plain properties: an integer id and three strings, with no logic.
 */
namespace ProyectoCarga.Models
{
    public class tbl_OtraConcentracion
    {
        public int id_concentracion { get; set; }
        public string sa_idsolicitud { get; set; }
        public string sa_principioActivo { get; set; }
        public string sa_concentracion { get; set; }
    }
}
