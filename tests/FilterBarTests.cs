/*
 * Checks the default filter bar, the script behind its Reset button, and the URL switches for
 * trace, banner, editor and disabling.
 */
using System.Text.RegularExpressions;
using Xunit;

// The filter bar, its reset script and the URL switches.
public partial class WebPartTests
{
    [Fact]
    public void DefaultPageShowsTheFilterBarAndServesTheResetScript()
    {
        string page = site.Get("Default.aspx");
        Assert.Contains("value=\"North\" size=\"16\" name=\"Chart$AESCtboxChart0\"", page);
        Assert.Contains("<select name=\"Chart$AESCcomboChart1\"", page);
        Assert.Contains("name=\"Chart$AESCChartdtc2\"", page);
        Assert.Contains("value=\" Search \"", page);
        Assert.Contains("onclick='resetAESCfilter()' value='Reset'", page);
        Assert.DoesNotContain("Evaluation Version", page);
        // The script URL is taken from the page's WebResource.axd link, with &amp; turned back
        // into & so that the script can be requested.
        string script = Regex.Match(page, "/(WebResource.axd[^\"]*)\"").Groups[1].Value.Replace("&amp;", "&");
        Assert.Contains("function resetAESCfilter()", site.Get(script));
        // Text after | in a filter entry becomes the label, HTML-encoded.
        Assert.Contains(">Region &lt;2026&gt;:&nbsp;</span>", site.Get("Default.aspx?filter=region|Region <2026>;!Minimum"));
        // The eleventh entry is named with index 10, so the numbers carry no padding.
        Assert.Contains("name=\"Chart$AESCcomboChart10\"", site.Get("Default.aspx?filter=region;region;region;region;region;region;region;region;region;region;@product;!Minimum"));
    }

    [Fact]
    public void UrlSwitchesShowTraceBannerEditorOrNothing()
    {
        string trace = site.Get("Default.aspx?aetrace=1");
        Assert.Contains("<li><b>CreateChildControls</b>", trace);
        Assert.Contains("<li>SP Version=16", trace);
        Assert.Contains("Evaluation Version", site.Get("Default.aspx?wp=1"));
        string editor = site.Get("Default.aspx?ToolPaneView=2");
        Assert.Contains("AE SQL Chart Web Part", editor);
        Assert.Contains("Version 2.0.14", editor);
        string disabled = site.Get("Default.aspx?AEdisabled=1");
        // AEdisabled=1 leaves the part's wrapper div empty.
        Assert.Contains("<div id=\"Chart\" class=\"\"></div>", disabled);
    }
}
