<%@ Application Codebehind="Global.asax.cs" Inherits="ProyectoCarga.MvcApplication" Language="C#" %>
