/*
 * Checks which rows the page reads. The Rows= dump shows what survives the text, drop-down and
 * date filters, the SQL trace shows URL and box values bound as ? parameters, and bad columns, SQL
 * or credentials end as red messages.
 */
using System.Text.RegularExpressions;
using Xunit;

// The query, its placeholders, the in-page filters and the messages.
public partial class WebPartTests
{
    /// <summary>
    /// Cuts the dump from &lt;li&gt;Rows= up to, but not including, the next bold trace item or
    /// &lt;/ul&gt;. The dot stops at line breaks, and a page with no dump gives an empty string.
    /// </summary>
    static string Rows(string page)
    {
        return Regex.Match(page, "<li>Rows=.*?(?=<li><b>|</ul>)").Value;
    }

    [Fact]
    public void RowsReachTheDumpThroughTheTextFilter()
    {
        Assert.Equal("<li>Rows=3<li>Apples | 120.00 | 80.00<li>Pears | 95.50 | 60.00<li>Plums | 60.00 | 45.00", Rows(site.Get("Default.aspx")));
        // A filter spec in the URL replaces the default bar and its North value, so 12 rows come
        // back instead of 3.
        Assert.Contains("<li>Rows=12<li>", site.Get("Default.aspx?filter=product;!Minimum"));
        // sOUTH still finds South's rows, so the text match ignores case.
        string typed = site.Post("Default.aspx", "Chart$AESCtboxChart0", "sOUTH", "Chart$AESCFilterButton", " Search ");
        Assert.Equal("<li>Rows=3<li>Apples | 150.00 | 90.00<li>Pears | 80.00 | 70.00<li>Plums | 110.00 | 65.00", Rows(typed));
    }

    [Fact]
    public void DropDownListsDistinctValuesAndNarrowsTheRowsAsDoesTheDate()
    {
        // Removing the breaks that the select puts between its options lets the option list match
        // as one string.
        string page = site.Get("Default.aspx?filter=@product=Pears;!Minimum").Replace("\r\n\t", "");
        Assert.Contains("<option value=\"\"></option><option value=\"Apples\">Apples</option><option selected=\"selected\" value=\"Pears\">Pears</option><option value=\"Plums\">Plums</option>", page);
        Assert.Contains("<li>Rows=4<li>Pears", page);
        string chosen = site.Post("Default.aspx", "Chart$AESCtboxChart0", "", "Chart$AESCcomboChart1", "Plums");
        Assert.Contains("<option selected=\"selected\" value=\"Plums\">", chosen);
        Assert.Contains("<li>Rows=4<li>Plums", chosen);
        string day = site.Post("Default.aspx", "Chart$AESCtboxChart0", "", "Chart$AESCChartdtc2", "2026-01-09");
        Assert.Equal("<li>Rows=1<li>Pears | 80.00 | 70.00", Rows(day));
    }

    [Fact]
    public void SqlFilterAndConnectionValuesReachTheSqlAsParameters()
    {
        // region=East comes from the URL connection and 100 from the fourth box. Each value is
        // bound twice, once for its IS NULL test, and only East's Pears at 130 passes.
        string page = site.Post("Default.aspx?region=East&aetrace=1", "Chart$AESCtboxChart0", "", "Chart$AESCtboxChart3", "100");
        Assert.Contains("<li>SQL=SELECT region, product, day, amount, cost FROM sales WHERE (? IS NULL OR region = ?) AND (? IS NULL OR amount &gt;= CAST(? AS numeric))", page);
        Assert.Equal("<li>Rows=1<li>Pears | 130.00 | 85.00", Rows(page));
        // {1} takes every region value and {0} the first. With East and West, IN (East, West)
        // minus East leaves West's three rows.
        string list = site.Get(site.Page("inlist", "Query=\"SELECT product, amount FROM sales WHERE region IN ({1}) AND region != {0} ORDER BY product\" DataField=\"amount\" DumpData=\"true\"") + "?region=East&region=West");
        Assert.Equal("<li>Rows=3<li>Apples | 90.00<li>Pears | 105.00<li>Plums | 85.00", Rows(list));
        // The apostrophe travels as a parameter value, so the query runs and simply matches
        // nothing.
        Assert.Contains("<li>Rows=0", site.Get("Default.aspx?region=O'Brien"));
    }

    [Fact]
    public void MissingColumnBadSqlAndWrongPasswordGiveMessages()
    {
        Assert.Contains("<div style='color:#c00'>Column not found: nosuch</div>", site.Get("Default.aspx?filter=@nosuch;!Minimum"));
        Assert.Contains("<div style='color:#c00'>SQL error: ERROR [42P01] ERROR: relation &quot;nowhere&quot; does not exist", site.Get(site.Page("badsql", "Query=\"SELECT * FROM nowhere\"")));
        string wrong = site.Get(site.Page("password", "Query=\"SELECT * FROM sales\" InnerPassword=\"wrong\""));
        Assert.Contains("password authentication failed for user &quot;chart&quot;", wrong);
    }
}
