<%@ Application Language="C#" Inherits="ZenraVel.Global" %>
