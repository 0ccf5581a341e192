<%@ Application Codebehind="Global.asax.cs" Inherits="ALRENIA.Global" Language="C#" %>
