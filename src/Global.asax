<%@ Application Codebehind="Global.asax.cs" Inherits="instavibe.MvcApplication" Language="C#" %>
