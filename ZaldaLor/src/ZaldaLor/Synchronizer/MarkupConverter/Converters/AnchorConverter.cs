/*
 * Turns an HTML anchor node into wiki-style link markup. The constructor registers the instance
 * with the shared converter under the tag "a". Convert renders the child nodes as the link text,
 * reads href and a quoted title, then tries a fixed list of strategies in order and keeps the
 * first result that has a value. Because the last strategy always returns markup, the chain cannot
 * run out of candidates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
using System.Text.RegularExpressions;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;

namespace ZaldaLor.Synchronizer.MarkupConverter.Converters
{
	public class AnchorConverter : ConverterBase
	{
		public const string TAG_NAME = "a";

		public AnchorConverter(Converter converter) : base(converter)
		{
			Converter.Register(TAG_NAME, this);
		}

		public override string Convert(HtmlNode node)
		{
			string name = TreatChildren(node);
			string href = node.GetAttributeValue("href", string.Empty);
			string title = ExtractTitle(node);

			// An empty href drops the link but keeps the text. Empty text yields an empty result
			// whatever the href is.
			if (string.IsNullOrEmpty(href) || string.IsNullOrEmpty(name))
			{
				return name;
			}

			// Order decides overlaps. For example, href "#top" with text Top matches LinkStrategy
			// first and gives "[#Top]", not the generic "[Top|#top]".
			return new List<AnchorStrategy>
			{
				new LinkStrategy(),
				new SmartLinkStrategy(),
				new MailToStrategy(),
				new MentionStrategy(),
				new AttachmentAnchorStrategy(),
				new GenericAnchorStrategy()
			}.Select(strategy => strategy.ChangeAnchorToMarkup(node, href, name, title))
				.Filter(markup => !markup.IsNone)
				.First()
				.ValueUnsafe();
		}

		public string ExtractTitle(HtmlNode node)
		{
			var title = base.ExtractTitle(node);
			// Wraps a non-empty base title in quotes with a leading space: the title Doc gives '
			// "Doc"'. With no title the result is "". SmartLinkStrategy strips this formatting
			// again before it compares.
			return title.Length > 0 ? $" \"{title}\"" : "";
		}

		private class LinkStrategy : AnchorStrategy
		{
			public Option<string> ChangeAnchorToMarkup(HtmlNode node, string href, string name, string title)
			{
				// Only an href that starts with "#" is treated as an in-page anchor. The href
				// itself is dropped and the link text becomes the anchor name.
				if (href.IndexOf("#", StringComparison.Ordinal) == 0)
				{
					return $"[#{name}]";
				}

				return Option<string>.None;
			}
		}

		private class SmartLinkStrategy : AnchorStrategy
		{
			private const string SMART_LINK = "smart-link";

			public Option<string> ChangeAnchorToMarkup(HtmlNode node, string href, string name, string title)
			{
				// Removes every space and quote, so the title attribute smart-link, and also
				// variants with inner spaces, match.
				if (SMART_LINK.Equals(title.Replace(" ", "").Replace("\"", "")))
				{
					return "[" + name + "|" + href + "|smart-link]";
				}

				return Option<string>.None;
			}
		}

		private class MailToStrategy : AnchorStrategy
		{
			public Option<string> ChangeAnchorToMarkup(HtmlNode node, string href, string name, string title)
			{
				if (href.IndexOf("mailto:", StringComparison.Ordinal) == 0)
				{
					return $"[{name}|{href}]";
				}

				return Option<string>.None;
			}
		}

		private class MentionStrategy : AnchorStrategy
		{
			public Option<string> ChangeAnchorToMarkup(HtmlNode node, string href, string name, string title)
			{
				if (href.IndexOf("ViewProfile.jspa") >= 0)
				{
					// The regex captures everything after the first "name=" up to the end of the
					// href, ignoring case. For example, "ViewProfile.jspa?name=someuser" gives
					// "[~someuser]". An href without name= falls through to the next strategy.
					Regex regex = new Regex("name=(.*)", RegexOptions.IgnoreCase);
					Match match = regex.Match(href);

					if (match.Success && match.Groups.Count >= 2)
					{
						return "[~" + match.Groups[1] + "]";
					}
				}

				return Option<string>.None;
			}
		}

		private class AttachmentAnchorStrategy : AnchorStrategy
		{
			public Option<string> ChangeAnchorToMarkup(HtmlNode node, string href, string name, string title)
			{
				// An anchor counts as an attachment when a title attribute contains "<text>
				// attached" and no attribute is rel="external". If its first img child has a src
				// containing "secure/" and a title exists, the result is a thumbnail embed that
				// uses the unquoted title. Otherwise it is "[^text]".
				if (IsAttachmentInternal(node, name))
				{
					var first_img = node.SelectNodes("img")?.First();
					if (first_img != null && first_img.GetAttributeValue("src", "").Contains("secure/") && title != "")
					{
						return "!" + title.Trim().Trim('"') + "|thumbnail!";
					}
					return "[^" + name + "]";
				}

				return Option<string>.None;
			}

			private bool IsAttachmentInternal(HtmlNode anchorNode, string name)
			{
				var hasTitle = anchorNode.HasAttributes && anchorNode.Attributes.Any(HasAttachmentNameInTitle(name));
				// True when no attribute is rel="external", so an external rel stops the anchor
				// from being treated as an attachment.
				var hasExternalRel = anchorNode.HasAttributes && anchorNode.Attributes.None(HasRelTagEqualsExternal);

				return hasTitle && hasExternalRel;
			}

			private bool HasRelTagEqualsExternal(HtmlAttribute attribute)
			{
				return attribute.Name.Equals("rel") && attribute.Value.Equals("external");
			}

			private Func<HtmlAttribute, bool> HasAttachmentNameInTitle(string name)
			{
				return attr => attr.Name.Equals("title") && attr.Value.Contains(name + " attached");
			}
		}

		private class GenericAnchorStrategy : AnchorStrategy
		{
			public Option<string> ChangeAnchorToMarkup(HtmlNode node, string href, string name, string title)
			{
				// Fallback that always returns "[text|href]".
				return Option<string>.Some($"[{name}|{href}]");
			}
		}

		private interface AnchorStrategy
		{
			Option<string> ChangeAnchorToMarkup(HtmlNode node, string href, string name, string title);
		}

	}
}
