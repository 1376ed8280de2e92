<%@ Application Inherits="SelraNia.Server.AdminConsoleGlobal" Language="C#" %>
