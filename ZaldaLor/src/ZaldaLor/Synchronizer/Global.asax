<%@ Application Codebehind="Global.asax.cs" Inherits="ZaldaLor.Synchronizer.MvcApplication" Language="C#" %>
