<%@ Application Language="C#" Inherits="ZalteVo.WebApiApplication" %>
