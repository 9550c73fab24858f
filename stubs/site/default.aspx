<%@ Page Language="C#" %>
<%-- Stand-in for a SharePoint page with the web part on it (example site; base class StandIn.SharePointPage, see web.config) --%>
<%@ Register Assembly="AEListSearchWebpart" Namespace="AEListSearchWebpart" TagPrefix="ae" %>
<!DOCTYPE html>
<html><head runat="server"><title>Employees</title></head>
<body><form id="aspnetForm" runat="server">
<ae:AEListSearch runat="server" ID="g_main" Title="Employees" ListName="Employees"
  Template="Title|Name;Department;Status;Skills;Manager;>Salary=C0;Hire Date=d;Active;Website;Email"
  SearchFilter="Title;Department" HeaderText="{AZ} {filter}" AZColumn="Title" PageSize="5"
  ExportEnabled="true" PrintButton="true" ApplySecurity="true" EditButton="true" Options="footer={nbritems} of {totalitems} items ({pagerange})" />
</form></body></html>
