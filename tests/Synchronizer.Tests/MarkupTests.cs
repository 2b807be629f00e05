using System;
using System.Linq;
using HtmlAgilityPack;
using Xunit;
using ZaldaLor.Synchronizer.MarkupConverter;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.MarkupConverter.Converters.Steps;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.HtmlToSteps;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.RichTextCaster;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.RichTextCaster.ConfluenceToHTML;

namespace Synchronizer.Tests
{
    public class MarkupTests
    {
        // A description written in Jira:
        //   h2. Summary / Some *bold* and _italic_ text. / * one / * two / ** nested / # first / # second /
        //   See [the doc|https://example.org/doc] and {{x = 1}}. / ||Name||Value|| / |a|1| / {code:java}...{code}
        // and the HTML Jira renders from it (the renderedFields), which the rich-text caster receives.
        private const string JiraRenderedDescription =
            "<h2><a name=\"Summary\"></a>Summary</h2>\n\n<p>Some <b>bold</b> and <em>italic</em> text.</p>\n\n" +
            "<ul>\n\t<li>one</li>\n\t<li>two\n\t<ul>\n\t\t<li>nested</li>\n\t</ul>\n\t</li>\n</ul>\n\n\n" +
            "<ol>\n\t<li>first</li>\n\t<li>second</li>\n</ol>\n\n\n" +
            "<p>See <a href=\"https://example.org/doc\" class=\"external-link\" rel=\"nofollow\">the doc</a> and <tt>x = 1</tt>.</p>\n\n" +
            "<div class='table-wrap'>\n<table class='confluenceTable'><tbody>\n<tr>\n<th class='confluenceTh'>Name</th>\n" +
            "<th class='confluenceTh'>Value</th>\n</tr>\n<tr>\n<td class='confluenceTd'>a</td>\n<td class='confluenceTd'>1</td>\n</tr>\n" +
            "</tbody></table>\n</div>\n\n\n" +
            "<div class=\"code panel\" style=\"border-width: 1px;\"><div class=\"codeContent panelContent\">\n" +
            "<pre class=\"code-java\">int x = 1;\nx++;</pre>\n</div></div>";

        /// <summary>
        /// What TfsRichTextCasterWithConversion.IntermediateValueToTfsValue does with Jira's rendered value.
        /// </summary>
        private static string JiraRenderedToTfsHtml(string rendered)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(rendered);
            foreach (var handler in new Handler[] { new ImgHandler(), new TableHandler(), new DivHandler(), new LinkHandler() })
            {
                handler.HandleDomDocument(doc);
            }
            return doc.DocumentNode.InnerHtml;
        }

        private static string Lines(string text) => text.Replace("\r\n", "\n");

        [Fact]
        public void Jira_description_goes_to_tfs_as_html_and_comes_back_as_the_same_markup()
        {
            string tfsHtml = JiraRenderedToTfsHtml(JiraRenderedDescription);

            Assert.DoesNotContain("table-wrap", tfsHtml);
            Assert.DoesNotContain("<a name", tfsHtml);
            Assert.Contains("<table class='confluenceTable' border=\"1\" style=\"border-collapse: collapse\"><tbody><tr><th", tfsHtml);
            Assert.Contains("<div class=\"code panel\"", tfsHtml);

            string markup = new Converter(new ConfigService()).Convert(tfsHtml);

            Assert.Equal(
                "h2. Summary\n\nSome *bold* and _italic_ text.\n\n* one\n* two\n** nested\n# first\n# second\n\n" +
                "See [the doc|https://example.org/doc] and {{x = 1}}.\n\n||Name||Value||\n|a|1|\n" +
                "{code:java}\nint x = 1;\nx++;\n{code}",
                Lines(markup));
        }

        [Fact]
        public void Embedded_jira_image_goes_to_tfs_as_a_bare_image()
        {
            string tfsHtml = JiraRenderedToTfsHtml(
                "<p>Screen: <span class=\"image-wrap\" style=\"\"><img src=\"https://jira.example.org/secure/attachment/10001/10001_shot.png\" style=\"border: 0px solid black\" /></span> " +
                "<img class=\"emoticon\" src=\"https://jira.example.org/images/icons/emoticons/smile.png\" alt=\"(smile)\" /></p>");

            Assert.Equal("<p>Screen: <img src=\"https://jira.example.org/secure/attachment/10001/10001_shot.png\"> (smile)</p>", tfsHtml);
        }

        [Fact]
        public void Tfs_editor_html_becomes_jira_markup()
        {
            string markup = new Converter(new ConfigService()).Convert(
                "<div><b>Bold <b>inner</b></b> and <span style=\"font-style:italic\">italic</span>&nbsp;text</div>\n" +
                "<div>second   line<br>third &amp; <u>last</u> <i>one</i></div><ol><li>a<ol><li>b</li></ol></li></ol>");

            Assert.Equal("*Bold inner* and _italic_ text\n\nsecond line  \nthird & +last+ _one_\n# a\n## b", Lines(markup));
            // An item with formatted text before its nested list keeps all of that text.
            Assert.Equal("# a *b*\n## c\n* d _e_\n** f", Lines(new Converter(new ConfigService()).Convert(
                "<ol><li>a <b>b</b><ol><li>c</li></ol></li></ol><ul><li>d <i>e</i><ul><li>f</li></ul></li></ul>")));
        }

        [Fact]
        public void Tfs_test_steps_become_a_jira_table()
        {
            var converter = new StepsToMarkupConverter(new ConfigService());

            string markup = converter.Convert(
                "<steps id=\"0\" last=\"3\"><step id=\"2\" type=\"ActionStep\">" +
                "<parameterizedString isformatted=\"true\">&lt;DIV&gt;&lt;P&gt;Open &lt;B&gt;login&lt;/B&gt; page&lt;/P&gt;&lt;/DIV&gt;</parameterizedString>" +
                "<parameterizedString isformatted=\"true\">&lt;DIV&gt;&lt;P&gt;Page shown&lt;/P&gt;&lt;/DIV&gt;</parameterizedString><description/></step>" +
                "<step id=\"3\" type=\"ValidateStep\"><parameterizedString isformatted=\"true\">Log in</parameterizedString>" +
                "<parameterizedString isformatted=\"true\"></parameterizedString><description/></step></steps>");

            Assert.Equal("\n||Step||Action||Expected Result||Step Id||\n|1|Open *login* page|Page shown|2|\n|2|Log in| |3|\n", Lines(markup));
            Assert.Equal("\n||Step||Action||Expected Result||Step Id||\n", Lines(converter.ConvertToEmptyStepsTable()));
        }

        [Fact]
        public void Jira_steps_table_becomes_tfs_steps_each_time_and_new_rows_get_new_ids()
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(
                "<div class='table-wrap'>\n<table class='confluenceTable'><tbody>\n<tr>\n<th class='confluenceTh'>Step</th>\n" +
                "<th class='confluenceTh'>Action</th>\n<th class='confluenceTh'>Expected Result</th>\n<th class='confluenceTh'>Step Id</th>\n</tr>\n" +
                "<tr>\n<td class='confluenceTd'>1</td>\n<td class='confluenceTd'>Open <b>login</b> page</td>\n<td class='confluenceTd'>Page shown</td>\n<td class='confluenceTd'>4</td>\n</tr>\n" +
                "<tr>\n<td class='confluenceTd'>2</td>\n<td class='confluenceTd'>Log in</td>\n<td class='confluenceTd'>Welcome</td>\n<td class='confluenceTd'>&nbsp;</td>\n</tr>\n" +
                "</tbody></table>\n</div>");

            // The converter is a singleton of the app, so it converts one table after another.
            var converter = new HtmlToStepsConverter();
            converter.Convert(doc.DocumentNode);
            string steps = converter.Convert(doc.DocumentNode);

            Assert.Equal(
                "<steps id=\"0\" last=\"5\">" +
                "<step type=\"ValidateStep\" id=\"4\"><parameterizedstring isformatted=\"true\">Open &lt;b&gt;login&lt;/b&gt; page</parameterizedstring>" +
                "<parameterizedstring isformatted=\"true\">Page shown</parameterizedstring><description/></step>" +
                "<step type=\"ValidateStep\" id=\"5\"><parameterizedstring isformatted=\"true\">Log in</parameterizedstring>" +
                "<parameterizedstring isformatted=\"true\">Welcome</parameterizedstring><description/></step></steps>",
                steps);
        }
    }
}
