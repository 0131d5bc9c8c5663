// Stands in for SharePoint (Microsoft.SharePoint.WebPartPages): the filter connection types, a web part zone
// and a URL filter (the Query String filter web part).
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebPartPages
{
    [Flags]
    public enum ConsumerParameterCapabilities
    {
        SupportsSingleValue = 1,
        SupportsMultipleValues = 2,
        SupportsAllValue = 4
    }

    // A parameter that a consumer offers; the URL filter below is told its choice by ParameterName instead.
    public class ConsumerParameter
    {
        public ConsumerParameter(string name, ConsumerParameterCapabilities capabilities)
        {
        }
    }

    public interface IFilterValues
    {
        string ParameterName { get; }
        ReadOnlyCollection<string> ParameterValues { get; }
        void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters);
    }

    // Renders each web part it holds through its RenderContents (Mono's WebPart cannot render itself),
    // and its editor parts under it when the URL asks for the tool pane (ToolPaneView=2).
    public class WebPartZone : Control
    {
        protected override void Render(HtmlTextWriter writer)
        {
            MethodInfo renderContents = typeof(WebControl).GetMethod("RenderContents", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (Control control in Controls)
            {
                WebPart part = control as WebPart;
                if (part == null)
                {
                    control.RenderControl(writer);
                    continue;
                }
                writer.Write("<div id=\"" + part.ClientID + "\" class=\"" + part.CssClass + "\">");
                renderContents.Invoke(part, new object[] { writer });
                writer.Write("</div>");
                if (Page.Request.QueryString["ToolPaneView"] == "2")
                {
                    EditorPartCollection editors = (EditorPartCollection)part.GetType().GetMethod("CreateEditorParts").Invoke(part, null);
                    foreach (EditorPart editor in editors)
                    {
                        writer.Write("<div id=\"" + editor.ID + "\">");
                        renderContents.Invoke(editor, new object[] { writer });
                        writer.Write("</div>");
                    }
                }
            }
        }
    }

    // Provides the values of one URL parameter (QueryStringParameterName) to the consumer parameter
    // named ParameterName, and the first of them as a field value.
    public class QueryStringFilter : Control, IFilterValues, IWebPartField
    {
        public string QueryStringParameterName { get; set; }
        public string ParameterName { get; set; }

        public ReadOnlyCollection<string> ParameterValues
        {
            get
            {
                string[] values = Context.Request.QueryString.GetValues(QueryStringParameterName);
                return values == null ? null : new ReadOnlyCollection<string>(values);
            }
        }

        // The consumer's parameters are offered for choosing; the choice here is ParameterName.
        public void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters)
        {
        }

        public void GetFieldValue(FieldCallback callback)
        {
            callback(ParameterValues == null ? null : ParameterValues[0]);
        }

        public PropertyDescriptor Schema
        {
            get { return null; }
        }
    }
}
