<%@ Application Inherits="Umbraco.Web.UmbracoApplication" Language="C#" %>
