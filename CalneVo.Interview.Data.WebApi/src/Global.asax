<%@ Application Codebehind="Global.asax.cs" Inherits="CalneVo.Interview.Data.WebApi.WebApiApplication" Language="C#" %>
