<%@ Page Language="C#" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="EPiServer.LiveMonitor" %>
<%@ Import Namespace="EPiServer.ServiceLocation" %>
<%-- Asks the add-on's end point for its links and its embedding markup, with the query string's pairs as the parameters. --%>
<%
	var endPoint = ServiceLocator.Current.GetInstance<IAddOnEndPoint>();
	var parameters = Request.QueryString.AllKeys.Where(k => k != null).ToDictionary(k => k, k => Request.QueryString[k]);
%>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8"><title>Add-on end point</title></head>
<body>
	<h1>Add-on end point</h1>
	<dl>
		<dt>GetDefaultLink</dt><dd id="default"><a href="<%: endPoint.GetDefaultLink() %>"><%: endPoint.GetDefaultLink() %></a></dd>
		<dt>GetEmbeddedLink</dt><dd id="embedded"><%: endPoint.GetEmbeddedLink() %></dd>
		<dt>GetEmbeddedMarkup</dt><dd id="markup"><%: endPoint.GetEmbeddedMarkup(parameters) %></dd>
	</dl>
</body>
</html>
