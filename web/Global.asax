<%@ Application Inherits="SelraNia.Server.Global" Language="C#" %>
