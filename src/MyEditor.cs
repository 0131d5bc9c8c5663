/*
 * Shows a read-only info panel in a web part's editor pane with a title, links and an optional
 * license line; since it edits no properties, SyncChanges does nothing and ApplyChanges always
 * returns true.
 */
using System;
using System.Web.UI.WebControls.WebParts;	// muss vorhanden sein 
using System.Web.UI.WebControls;
using System.Web.UI;

namespace DortaTec
{
	public class MyEditor : EditorPart
	{
		protected override void RenderContents(HtmlTextWriter writer)
		{
			writer.Write("AE SQL Chart Web Part<br/>&copy; 2022 <a href='http://www.torvatec.example/sharepoint' title='Torvatec Engineering Sharepoint Homepage'>TORVATEC ENGINEERING AG</a>");
			writer.Write("<br><span style='color:gray'>Version 2.0.14</span>");
			writer.Write("&nbsp;&nbsp;<a href='http://www.torvatec.example/apps/page.asp?Q=5777' target=_blank>(Details..)</a>");
			// The green license line is added only when CalvaNex.licenseInfo is not the empty
			// string.
			if (CalvaNex.licenseInfo != "") writer.Write("<br/><font color=green>" + CalvaNex.licenseInfo + "</font>");
		}
		public override void SyncChanges()
		{
		}
		public override bool ApplyChanges()
		{
			return true;
		}
	}
}
