<%@ Application Codebehind="Global.asax.cs" Inherits="PriraLia.WebApiApplication" Language="C#" %>
