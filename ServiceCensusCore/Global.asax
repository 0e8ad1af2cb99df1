<%@ Application Codebehind="Global.asax.cs" Inherits="ServiceCensusCore.MvcApplication" Language="C#" %>
