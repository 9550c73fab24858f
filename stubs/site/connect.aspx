<%@ Page Language="C#" %>
<%-- Stand-in for a SharePoint page with connected web parts (example site): a provider of filter values (the row selected by
     its select link) connected to a consumer through the transformer, and Query String (URL) Filters connected to field consumers --%>
<%@ Register Assembly="AEListSearchWebpart" Namespace="AEListSearchWebpart" TagPrefix="ae" %>
<%@ Register Assembly="Host" Namespace="StandIn" TagPrefix="WebPartPages" %>
<!DOCTYPE html>
<html><head runat="server"><title>Connections</title></head>
<body><form id="aspnetForm" runat="server">
<ae:AEListSearch runat="server" ID="g_provider" Title="Departments" ListName="Employees" Template="Title;Department" Options="xmitcolumn=Department" />
<ae:AEListSearch runat="server" ID="g_consumer" Title="Employees of the department" ListName="Employees" Template="Title;Department" SearchFilter="Department" />
<WebPartPages:QueryStringFilterWebPart runat="server" ID="g_status" Title="Status filter" QueryStringParameterName="status" FilterName="Status" />
<ae:AEListSearch runat="server" ID="g_field" Title="Employees by status" ListName="Employees" Template="Title;Status" HeaderText="Status: [status]" />
<WebPartPages:QueryStringFilterWebPart runat="server" ID="g_active" Title="Active filter" QueryStringParameterName="active" FilterName="Active" />
<ae:AEListSearch runat="server" ID="g_activity" Title="Employees by activity" ListName="Employees" Template="Title;Active" />
<WebPartPages:SPWebPartConnection runat="server" ID="c_department" ProviderID="g_provider" ConsumerID="g_consumer" MappedConsumerParameterName="Filter Value {1}" />
<WebPartPages:SPWebPartConnection runat="server" ID="c_status" ProviderID="g_status" ConsumerID="g_field" />
<WebPartPages:SPWebPartConnection runat="server" ID="c_active" ProviderID="g_active" ConsumerID="g_activity" />
</form></body></html>
