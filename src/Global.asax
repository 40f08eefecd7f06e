<%@ Application Codebehind="Global.asax.cs" Inherits="WinCaApiEE.WebApiApplication" Language="C#" %>
