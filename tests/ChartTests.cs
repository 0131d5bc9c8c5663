/*
 * Checks the chart markup in the page: the Google Charts loader, the rows written as an
 * arrayToDataTable literal, the chart class picked by ChartType, and how properties and Options
 * entries become the object passed to draw. The goo=1 switch gives a static image chart URL
 * instead.
 */
using Xunit;

// The chart script and the image chart.
public partial class WebPartTests
{
    [Fact]
    public void ScriptHoldsTheFilteredRowsAndTheChartTypesClass()
    {
        string page = site.Get("Default.aspx");
        Assert.Contains("<script type='text/javascript' src='https://www.gstatic.com/charts/loader.js'></script>", page);
        // Numbers are written as JavaScript literals without the two decimals the row dump shows,
        // so 95.5 rather than 95.50.
        Assert.Contains("arrayToDataTable([[\"product\",\"amount\",\"cost\"],\n[\"Apples\",120,80],\n[\"Pears\",95.5,60],\n[\"Plums\",60,45]]);", page);
        Assert.Contains("new google.visualization.ColumnChart(document.getElementById('CalvaNex", page);
        // NULLIF turns Apples' 150 into SQL NULL, which must reach the table as null. Of the rows
        // at or above 130, only Apples 150 and Pears 130 remain.
        string pie = site.Get(site.Page("pie3d", "Query=\"SELECT product, NULLIF(amount, 150) AS amount FROM sales WHERE amount >= 130\" DataField=\"amount\" ChartType=\"Pie3D\""));
        Assert.Contains("arrayToDataTable([[\"product\",\"amount\"],\n[\"Apples\",null],\n[\"Pears\",130]]);", pie);
        Assert.Contains("new google.visualization.PieChart(", pie);
        Assert.Contains(",is3D:true,", pie);
    }

    [Fact]
    public void PropertiesAndOptionsLandInTheOptionsObject()
    {
        string page = site.Get(site.Page("options", "Query=\"SELECT product, amount, cost FROM sales WHERE region = 'South'\" DataField=\"amount, cost\"" +
            " ChartType=\"CombinedBarLine\" ChartTitle=\"It's\" ChartColor=\"red, #00ff00\" ChartLegendPosition=\"inside\" AxisLabels=\"Fruit,Sum\"" +
            " ExtraParameters=\"fontName:'Arial'\" ChartCaption=\"South &lt;2026&gt;\" PageReload=\"5\"" +
            " Options=\"ytickstep=50|trendline=linear|trendlinecolor=00FF00|annotate=2|labelformat=#,##0|chartwidth=80%\""));
        Assert.Contains("var format = new google.visualization.NumberFormat({pattern:\"#,##0\"});", page);
        Assert.Contains("view.setColumns([0,1,{calc:'stringify',sourceColumn:1,type:'string',role:'annotation'},2,{calc:'stringify',sourceColumn:2,type:'string',role:'annotation'}]);", page);
        Assert.Contains("new google.visualization.ComboChart(", page);
        Assert.Contains(".draw(view, {title:\"It\\u0027s\",width:320,height:240,seriesType:'bars',series:{1:{type:'line'}},colors:['red','#00ff00'],legend:{position:'in',", page);
        // ytickstep=50 gives ticks from 0 to 150, the largest South value, in steps of 50.
        // ExtraParameters land last, verbatim.
        Assert.Contains("hAxis:{title:\"Fruit\",textStyle:{fontSize:13}},vAxis:{title:\"Sum\",textStyle:{fontSize:13},gridlines:{color:\"#ccc\"},ticks:[0,50,100,150]},chartArea:{width:\"80%\",}," +
            "trendlines:{0:{type:\"linear\",color:'#00FF00'}},annotations:{alwaysOutside:false,textStyle:{fontSize:12}},fontName:'Arial'});", page);
        Assert.Contains("<div class=AESCCaption>South &lt;2026&gt;</div>", page);
        // PageReload counts minutes: 5 becomes 5 × 60 × 1000 = 300000 ms.
        Assert.Contains("setTimeout(function() { window.location.reload(); }, 300000);", page);
    }

    [Fact]
    public void GooWritesTheImageChartUrl()
    {
        // In the src attribute every & is written as &amp;. The | joining the two legend names is
        // encoded as %7c, while the | between series in chd stays raw.
        Assert.Contains("<img src='https://chart.googleapis.com/chart?cht=bvg&amp;chs=320x240&amp;chd=t:120,95.5,60|80,60,45&amp;chds=a&amp;chxt=x,y&amp;chxl=0:|Apples|Pears|Plums" +
            "&amp;chtt=Sales+by+product&amp;chdl=amount%7ccost&amp;chdlp=t' width='320' height='240' alt='Sales by product' />", site.Get("Default.aspx?goo=1"));
    }
}
