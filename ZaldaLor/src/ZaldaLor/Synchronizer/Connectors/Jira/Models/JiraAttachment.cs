/*
 * Immutable description of an attachment: its identifier, content URL, size and name, checked in
 * the constructor.
 */
using System;
using System.Web.UI;

namespace ZaldaLor.Synchronizer.Connectors.Jira.Models
{
	public class JiraAttachment
	{
		public long Id { get; }

		public string ContentUrl { get; }

		public int Size { get; }

		public string Name { get; }
		
		public JiraAttachment(long id, string contentUrl, int size, string name)
		{
			// Identifiers must be positive; zero or a negative value throws.
			if (id <= 0)
				throw new ArgumentOutOfRangeException(nameof(id));
			Id = id;
			ContentUrl = contentUrl ?? throw new ArgumentNullException(nameof(contentUrl));
			Name = name ?? throw new ArgumentException(nameof(name));
			Size = size;
		}

		/// <summary>
		/// For example, name report.txt and size 10 give "report.txt" (10).
		/// </summary>
		public override string ToString()
		{
			return $"\"{Name}\" ({Size})";
		}

	}
}
