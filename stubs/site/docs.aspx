<%@ Page Language="C#" %>
<%-- Stand-in for a SharePoint page with the web part on a document library (example site) --%>
<%@ Register Assembly="AEListSearchWebpart" Namespace="AEListSearchWebpart" TagPrefix="ae" %>
<!DOCTYPE html>
<html><head runat="server"><title>Documents</title></head>
<body><form id="aspnetForm" runat="server">
<ae:AEListSearch runat="server" ID="g_docs" Title="Documents" ListName="Documents" Template="Name;Title;Modified=d" />
</form></body></html>
