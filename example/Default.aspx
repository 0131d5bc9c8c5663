<%@ Page Language="C#" %>
<%@ Register TagPrefix="DT" Namespace="DortaTec" Assembly="CalvaNex" %>
<%@ Register TagPrefix="SP" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Microsoft.SharePoint" %>
<script runat="server">
    // Connects the URL filter to the chart, as SharePoint's web part manager would.
    void Page_Load(object sender, EventArgs e)
    {
        Chart.SetConsumerFilterConnection(UrlFilter);
        Chart.SetConsumerFieldConnection(UrlFilter);
    }
</script>
<html>
<head><title>CalvaNex example</title></head>
<body>
<form runat="server">
<SP:QueryStringFilter runat="server" ID="UrlFilter" QueryStringParameterName="region" ParameterName="Filter Value {1}" />
<SP:WebPartZone runat="server" ID="Zone">
    <DT:CalvaNex runat="server" ID="Chart" Title="Sales"
        StrConnection="Driver=PostgreSQL Unicode;Server=127.0.0.1;Port=5432;Database=chart;Uid=chart;UseServerSidePrepare=0" Password="chart"
        Query="SELECT region, product, day, amount, cost FROM sales WHERE ({1} IS NULL OR region = {1}) AND ({Minimum} IS NULL OR amount >= CAST({Minimum} AS numeric)) ORDER BY region, product"
        LabelField="product" DataField="amount,cost" ChartType="VerticalBar" ChartTitle="Sales by product" AxisLabels="Product,Amount" ChartLegendPosition="bottom" ChartCaption="Sample data, January 2026"
        SearchFilter="region=North;@product;#day;!Minimum" SearchFilterButton="Search" SearchFilterReset="Reset" DumpData="true" />
</SP:WebPartZone>
</form>
</body>
</html>
