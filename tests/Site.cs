// Starts the example host on a free loopback port, requests its pages, and writes test pages beside
// Default.aspx (example/t-*.aspx) for the cases Default.aspx can't show.
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

public partial class WebPartTests : Xunit.IClassFixture<Site>
{
    Site site;

    public WebPartTests(Site site)
    {
        this.site = site;
    }
}

/// <summary>
/// Shared by every test in WebPartTests through the class fixture; the host process lives from
/// construction until Dispose.
/// </summary>
public class Site : IDisposable
{
    /// <summary>
    /// Resolves to the example folder two levels above the test binaries' directory; test pages are
    /// written there and Host.exe is found under its bin.
    /// </summary>
    static readonly string Dir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../example"));
    Process host;
    string url;

    public Site()
    {
        // Binding to port 0 makes the OS pick an unused loopback port; the listener is stopped so
        // the host can bind that port itself.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        url = "http://127.0.0.1:" + port + "/";
        ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(Dir, "bin/Host.exe") + " " + port);
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        host = Process.Start(start);
        // Blocks until the host writes its first line of output, so no request is sent before
        // that.
        host.StandardOutput.ReadLine();
    }

    /// <summary>
    /// Kills the host; it has no other way to stop.
    /// </summary>
    public void Dispose()
    {
        host.Kill();
    }

    public string Get(string path)
    {
        WebClient client = new WebClient();
        client.Encoding = Encoding.UTF8;
        return client.DownloadString(url + path);
    }

    // Posts the page back as a browser would after the given fields were filled in.
    public string Post(string path, params string[] fields)
    {
        NameValueCollection form = new NameValueCollection();
        // Copies every hidden input from a fresh GET of the page, matched only when its attributes
        // appear in the order name, id, value.
        foreach (Match m in Regex.Matches(Get(path), "<input type=\"hidden\" name=\"([^\"]*)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
        {
            form[m.Groups[1].Value] = m.Groups[2].Value;
        }
        // Fields come as name/value pairs, so ("region", "North") sets form["region"] to "North";
        // an odd count throws on fields[i + 1].
        for (int i = 0; i < fields.Length; i += 2)
        {
            form[fields[i]] = fields[i + 1];
        }
        // Sends the form URL-encoded to the same path and decodes the reply as UTF-8, as Get does.
        return Encoding.UTF8.GetString(new WebClient().UploadValues(url + path, form));
    }

    // A page like Default.aspx whose chart has the given attributes, with the URL filter (parameter
    // `region`, "Filter Value {1}") connected; returns its path.
    public string Page(string name, string attributes)
    {
        File.WriteAllText(Path.Combine(Dir, "t-" + name + ".aspx"),
            "<%@ Page Language=\"C#\" %>\n" +
            "<%@ Register TagPrefix=\"DT\" Namespace=\"DortaTec\" Assembly=\"CalvaNex\" %>\n" +
            "<%@ Register TagPrefix=\"SP\" Namespace=\"Microsoft.SharePoint.WebPartPages\" Assembly=\"Microsoft.SharePoint\" %>\n" +
            "<script runat=\"server\">void Page_Load(object s, EventArgs e) { Chart.SetConsumerFilterConnection(UrlFilter); Chart.SetConsumerFieldConnection(UrlFilter); }</script>\n" +
            "<html><body><form runat=\"server\">\n" +
            "<SP:QueryStringFilter runat=\"server\" ID=\"UrlFilter\" QueryStringParameterName=\"region\" ParameterName=\"Filter Value {1}\" />\n" +
            "<SP:WebPartZone runat=\"server\" ID=\"Zone\"><DT:CalvaNex runat=\"server\" ID=\"Chart\" Title=\"Test\"\n" +
            " StrConnection=\"Driver=PostgreSQL Unicode;Server=127.0.0.1;Port=5432;Database=chart;Uid=chart;UseServerSidePrepare=0\" Password=\"chart\"\n" +
            " LabelField=\"product\" " + attributes + " />\n" +
            "</SP:WebPartZone></form></body></html>\n");
        // The relative path suits Get and Post directly.
        return "t-" + name + ".aspx";
    }
}
