<%@ Application Codebehind="Global.asax.cs" Inherits="PicApp1.MvcApplication" Language="C#" %>
