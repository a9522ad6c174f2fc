namespace Elnerex.SharePoint.ConnectSP {
	using System;

	public class SPCommonTasks
	{
		public SPCommonTasks()
		{

		}

		public string GetXHTMLString(string HtmlString)
		{
			HtmlAgilityPack.HtmlNodeCollection divNodes = null;
			HtmlAgilityPack.HtmlAttribute styleAttribute = null;
			HtmlAgilityPack.HtmlDocument d = null;

			// Empty input is returned as is. On any parse failure the catch leaves the input
			// unchanged.
			if (HtmlString != "")
			{
				try
				{
					d = new HtmlAgilityPack.HtmlDocument();
					d.LoadHtml(HtmlString);
					d.OptionOutputAsXml = true;

					//xhtml has problem with the div in the text, so divs displayed inline
					//are turned into span and lose the display:inline style
					divNodes = d.DocumentNode.SelectNodes("//div");
					if (divNodes != null)
					{
						foreach (HtmlAgilityPack.HtmlNode node in divNodes)
						{
							styleAttribute = node.Attributes["style"];
							// The match ignores case but not spacing. The whole style comes back
							// upper-cased: "color:red;display:inline" becomes "COLOR:RED;".
							if (styleAttribute != null && styleAttribute.Value.ToLower().Contains("display:inline"))
							{
								styleAttribute.Value = styleAttribute.Value.ToUpper().Replace("DISPLAY:INLINE", "");
								node.Name = "span";
							}

						}
					}

					//we have to remove the '\r\n' in this document otherwise the generated map 
					//will have a wrong format that could not be opened by MindManager
					//for the "<p /><p />" although it is correct xhtml, there will be problem
					//if we try to put it into cdatafile, the firefox cannot render them
					//only keep one line space, the firefox will render them well
					HtmlString = d.DocumentNode.InnerHtml.Replace("\r\n", "").Replace("<p /><p />", "<br/>");
				}
				catch
				{
				}
				finally
				{
					styleAttribute = null;
					divNodes = null;
					d = null;
				}
			}
			return HtmlString;
		}

		public string SetSPHtml(string HtmlString, string OrgNode, string ReplaceNode, string AddStyle)
		{
			HtmlAgilityPack.HtmlNodeCollection HtmlDocCol = null;
			HtmlAgilityPack.HtmlAttribute HtmlAttr = null;
			HtmlAgilityPack.HtmlDocument d = null;

			try
			{
				d = new HtmlAgilityPack.HtmlDocument();
				d.LoadHtml(HtmlString);
				// OrgNode is used as a tag name in the XPath; "//" selects every matching element
				// in the document.
				HtmlDocCol = d.DocumentNode.SelectNodes("//" + OrgNode);
				if (HtmlDocCol != null)
				{
					foreach (HtmlAgilityPack.HtmlNode HtmlDocColNode in HtmlDocCol)
					{
						HtmlAttr = HtmlDocColNode.Attributes["style"];
						if (HtmlAttr == null)
						{
							HtmlDocColNode.Attributes.Add("style", AddStyle);
						}
						else
						{
							// An existing style is extended, for example "color:red" with AddStyle
							// "x" gives "color:red;x".
							HtmlAttr.Value = HtmlAttr.Value + ";" + AddStyle;
						}
						//place the change at last
						HtmlDocColNode.Name = ReplaceNode;
					}
				}

				// OptionOutputAsXml is not set here, so the result stays HTML. On an exception the
				// input is returned unchanged.
				HtmlString = d.DocumentNode.InnerHtml;

			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
			}
			finally
			{

				HtmlAttr = null;
				HtmlDocCol = null;
				d = null;
			}

			return HtmlString;
		}
	}
}
