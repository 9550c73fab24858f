<%@ Page Language="C#" %>
<%-- Stand-in for a SharePoint page with the web part choosing a list view in a dropdown (example site) --%>
<%@ Register Assembly="AEListSearchWebpart" Namespace="AEListSearchWebpart" TagPrefix="ae" %>
<!DOCTYPE html>
<html><head runat="server"><title>Views</title></head>
<body><form id="aspnetForm" runat="server">
<ae:AEListSearch runat="server" ID="g_views" ListName="Employees" ViewName="All Items;Active Staff" Template="Title;Department;Active" />
</form></body></html>
