/*
 * Carries one stored document as plain properties with no logic: integer and string identifiers
 * and codes, three DateTime values, and the file itself as a name, a type string and the raw bytes
 * in dsa_dataarchivo.
 */
using System;

namespace ProyectoCarga.Models
{
    public class tbl_DocumentosSolicitudArticulos
    {
        public int dsa_iddocumento { get; set; }
        public int dsa_idtipoproducto { get; set; }
        public string dsa_idsolicitud { get; set; }
        public string dsa_codigodocumento { get; set; }
        public DateTime dsa_fechainicio { get; set; }
        public DateTime dsa_fechafin { get; set; }
        public DateTime dsa_fechaextension { get; set; }
        public string dsa_nombrearchivo { get; set; }
        public string dsa_tipoarchivo { get; set; }
        public byte[] dsa_dataarchivo { get; set; }
        public string dsa_modulo { get; set; }
        public int dsa_idtipodocumento { get; set; }
    }
}
