/*
 * An editor pane section that shows product, version and license text and accepts edits without
 * changing anything.
 */
using System;
using System.Collections.Generic;

namespace AEListSearchWebpart
{
	public class MyEditor : System.Web.UI.WebControls.WebParts.EditorPart
	{
		protected override void RenderContents(System.Web.UI.HtmlTextWriter writer)
		{
			// Reads the static flag, so one setting affects every instance in the application
			// domain.
			if (AEListSearch.versionInfo == true)
			{
				writer.Write("ALTEVEL List Search Web Part<br>&copy; 2025 <a href='http://www.torvatec.example/sharepoint' title='Torvatec Engineering Sharepoint Homepage'>TORVATEC ENGINEERING AG</a>");
				writer.Write("<br><span style='color:gray'>&nbsp;Version " + AEListSearch.version + "</span>");
				writer.Write("&nbsp;<a href='http://www.torvatec.example/apps/page.asp?Q=5805' target=_blank>(Details..)</a>");
				if (AEListSearch.licenseInfo != "")
					writer.Write("<br/><font color=green>" + AEListSearch.licenseInfo + "</font>");
			}
		}

		public override void SyncChanges()
		{
		}

		/// <summary>
		/// Returning true reports success even though nothing is applied.
		/// </summary>
		public override bool ApplyChanges()
		{
			return true;
		}
	}
}
