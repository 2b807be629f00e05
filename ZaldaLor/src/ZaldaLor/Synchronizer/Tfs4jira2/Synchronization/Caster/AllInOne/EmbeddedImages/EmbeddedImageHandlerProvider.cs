/*
 * Picks the embedded image handler for an attachment lookup result. The platform selects the Jira
 * or TFS handlers. A null attachment selects the handler for images whose attachment does not
 * exist yet, and a non-null one selects the handler for an existing attachment. Handlers are
 * matched by their runtime class name, so renaming a handler class breaks selection.
 */
using JetBrains.Annotations;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Handlers;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages
{
	public class EmbeddedImageHandlerProvider : IEmbeddedImageHandlerProvider
	{
		private readonly IEnumerable<IEmbeddedImageHandler> embeddedImageHandlers;

		public EmbeddedImageHandlerProvider([NotNull] IEnumerable<IEmbeddedImageHandler> embeddedImageHandlers)
		{
			this.embeddedImageHandlers = embeddedImageHandlers ?? throw new ArgumentNullException(nameof(embeddedImageHandlers));
		}
		
		public IEmbeddedImageHandler GetEmbeddedImageHandler(AttachmentMeta attachment, Platform platform)
		{
			if (attachment == null
			    && platform == Platform.Jira)
			{
				// First throws InvalidOperationException when no injected handler has this exact
				// class name.
				return embeddedImageHandlers.First(x => x.GetType().Name == "JiraNewEmbeddedImageHandler");
			}

			if (attachment != null
			    && platform == Platform.Jira)
			{
				return embeddedImageHandlers.First(x => x.GetType().Name == "JiraExistingEmbeddedImageHandler");
			}

			if (attachment == null
			    && platform == Platform.Tfs)
			{
				return embeddedImageHandlers.First(x => x.GetType().Name == "TfsNewEmbeddedImageHandler");
			}

			if (attachment != null
			    && platform == Platform.Tfs)
			{
				return embeddedImageHandlers.First(x => x.GetType().Name == "TfsExistingEmbeddedImageHandler");
			}

			// Reached only for platform values other than Jira and Tfs.
			throw new InvalidOperationException($"There is no embedded image handler for provided parameters: Attachment id:{attachment?.Id} Attachment name:{attachment?.Name} Platform: {platform}!");
		}
	}
}
