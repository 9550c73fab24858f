<%@ Page Language="C#" %>
<%-- Stand-in for a SharePoint page with the web part showing list views as tabs, and a part without views (example site) --%>
<%@ Register Assembly="AEListSearchWebpart" Namespace="AEListSearchWebpart" TagPrefix="ae" %>
<!DOCTYPE html>
<html><head runat="server"><title>Views</title></head>
<body><form id="aspnetForm" runat="server">
<ae:AEListSearch runat="server" ID="g_tabs" ListName="Employees" ViewName="All Items;Active Staff|tabs" Template="Title;Department;Active" />
<ae:AEListSearch runat="server" ID="g_all" Title="All employees" ListName="Employees" Template="Title;Active" />
</form></body></html>
