<%@ Application Codebehind="Pic2Desk_Site/Global.asax.cs" Inherits="PicApp1.MvcApplication" Language="C#" %>
