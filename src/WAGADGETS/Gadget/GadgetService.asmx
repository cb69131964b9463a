<%@ WebService Language="C#" Class="Renmeno.WebAccess.Gadget.GadgetService" %>
