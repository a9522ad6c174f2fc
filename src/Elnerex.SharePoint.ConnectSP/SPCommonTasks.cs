/*
 * Rewrites HTML fragments with HtmlAgilityPack. Each method parses a string, walks the nodes an
 * XPath query selects, renames each matching element and edits its style attribute in place, then
 * returns the document's serialized inner HTML. GetXHTMLString works only on div elements with an
 * inline display style and writes XML-style output. SetSPHtml renames whatever tag the caller
 * names and appends a style to it. The two methods share no state. If any step throws, the input
 * string comes back unchanged, because the string is reassigned only after serialization has
 * finished.
 */
using System;
using System.Text.RegularExpressions;
using System.Web.UI.WebControls;


namespace Elnerex.SharePoint.ConnectSP
{
    public class SPCommonTasks
    {
        public string GetXHTMLString(string HtmlString)
        {
            // Only the empty string skips parsing; any other value, including whitespace, goes
            // through LoadHtml.
            if (HtmlString != "")
            {
                HtmlAgilityPack.HtmlDocument htmlDocument = new HtmlAgilityPack.HtmlDocument();
                HtmlAgilityPack.HtmlAttribute hattrib = null;
                HtmlAgilityPack.HtmlNodeCollection nodeCollection = null;
                
                //Replace DIV with SPAN where DIV contains DISPLAY:INLINE style
                try
                {
                    htmlDocument.LoadHtml(HtmlString);
                    // This is set before InnerHtml is read below, so the serialized result is
                    // written as XML rather than loose HTML.
                    htmlDocument.OptionOutputAsXml = true;
                    nodeCollection = htmlDocument.DocumentNode.SelectNodes("//div");
                    if (nodeCollection != null)
                    {  
                        foreach (HtmlAgilityPack.HtmlNode node in nodeCollection)
                        {
                           hattrib = node.Attributes["style"];
                            // The value is lowercased first, so "DISPLAY:INLINE" matches. It must
                            // have no space after the colon, so "display: inline" is left
                            // untouched. "display:inline-block" also passes this test.
                            if (hattrib != null && hattrib.Value.ToLower().Contains("display:inline"))
                            {
                                // The negative lookahead removes only a plain "display:inline" and
                                // keeps "display:inline-block" text; for example
                                // "display:inline;color:red" becomes ";color:red". The element is
                                // renamed to span whenever the check above passed.
                                hattrib.Value = Regex.Replace(hattrib.Value, "display:inline(?!-)", "", RegexOptions.IgnoreCase);
                                node.Name = "span";
                            }
                        }
                    }
                    
                    
                    // All "\r\n" pairs are removed, and each run of two empty self-closed
                    // paragraphs "<p /><p />" becomes a single "<br/>".
                    HtmlString = htmlDocument.DocumentNode.InnerHtml.Replace("\r\n", "").Replace("<p /><p />","<br/>");
                }
                catch
                {
                }
                finally
                {
                    hattrib = null;
                    nodeCollection = null;
                    htmlDocument = null;
                }
            }
            return HtmlString;
        }

        /// <summary>
        /// OrgNode is placed into the XPath "//" + OrgNode, so every element with that tag at any
        /// depth is renamed to ReplaceNode and receives AddStyle. An element without a style
        /// attribute gets AddStyle as its whole style. Otherwise AddStyle is appended after a
        /// semicolon: "color:red" with "display:inline" gives "color:red;display:inline".
        /// </summary>
        public string SetSPHtml(string HtmlString, string OrgNode, string ReplaceNode, string AddStyle)
        {
            HtmlAgilityPack.HtmlDocument htmlDocument = new HtmlAgilityPack.HtmlDocument();
            HtmlAgilityPack.HtmlAttribute hattrib = null;
            HtmlAgilityPack.HtmlNodeCollection nodeCollection = null;

            try
            {
                htmlDocument.LoadHtml(HtmlString);
                nodeCollection = htmlDocument.DocumentNode.SelectNodes("//" + OrgNode);
                if (nodeCollection != null)
                {
                    foreach (HtmlAgilityPack.HtmlNode node in nodeCollection)
                    {
                        hattrib = node.Attributes["style"];
                        if (hattrib == null)
                        {
                            node.Attributes.Add("style", AddStyle);
                        }
                        else
                        {
                            hattrib.Value = hattrib.Value + ";" + AddStyle;
                        }

                        //Change to ReplacedNode
                        node.Name = ReplaceNode;
                    }
                }
                HtmlString = htmlDocument.DocumentNode.InnerHtml;
            }
            catch (Exception ex)
            {
                // The exception is only written to the console, and the caller receives the
                // original string.
                Console.WriteLine(ex.ToString());
            }
            finally
            {
                hattrib = null;
                nodeCollection = null;
                htmlDocument = null;
            }

            return HtmlString;

        }

    }
}
