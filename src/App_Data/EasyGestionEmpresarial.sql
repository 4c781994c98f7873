-- Schema ppr of the database EasyGestionEmpresarial: the two tables that ProyectoCarga reads and writes.
CREATE SCHEMA [ppr];
GO
CREATE TABLE [ppr].[tbl_DocumentosSolicitudArticulos] (
    dsa_iddocumento int IDENTITY(1,1) PRIMARY KEY,
    dsa_idtipoproducto int NOT NULL,
    dsa_idsolicitud nvarchar(50) NULL,
    dsa_codigodocumento nvarchar(100) NULL,
    dsa_fechainicio datetime NOT NULL,
    dsa_fechafin datetime NOT NULL,
    dsa_fechaextension datetime NOT NULL,
    dsa_nombrearchivo nvarchar(30) NOT NULL,
    dsa_tipoarchivo nvarchar(20) NOT NULL,
    dsa_dataarchivo varbinary(max) NOT NULL,
    dsa_modulo nvarchar(20) NOT NULL,
    dsa_idtipodocumento int NOT NULL
);
GO
CREATE TABLE [ppr].[tbl_OtraConcentracion] (
    id_concentracion int IDENTITY(1,1) PRIMARY KEY,
    sa_idsolicitud nvarchar(50) NULL,
    sa_principioActivo nvarchar(200) NULL,
    sa_concentracion nvarchar(100) NULL
);
GO
