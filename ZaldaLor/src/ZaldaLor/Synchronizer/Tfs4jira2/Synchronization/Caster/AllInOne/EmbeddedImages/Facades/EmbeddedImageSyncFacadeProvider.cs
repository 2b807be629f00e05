/*
 * Picks the embedded-image sync facade for a source platform from the injected set of facades,
 * matching each one by its runtime class name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Facades;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Facades
{
    public class EmbeddedImageSyncFacadeProvider : IEmbeddedImageSyncFacadeProvider
    {
        private readonly IEnumerable<IEmbeddedImageSyncFacade> embeddedImageSyncFacades;

        public EmbeddedImageSyncFacadeProvider(IEnumerable<IEmbeddedImageSyncFacade> embeddedImageSyncFacades)
        {
            this.embeddedImageSyncFacades = embeddedImageSyncFacades ?? throw new ArgumentNullException(nameof(embeddedImageSyncFacades));
        }
        
        public IEmbeddedImageSyncFacade GetEmbeddedImageSyncFacade(Platform platform)
        {
            // Jira maps to JiraToTfsEmbeddedImageSyncFacade and Tfs maps to
            // TfsToJiraEmbeddedImageSyncFacade. First throws if no injected instance has that
            // exact class name, and any other platform value throws InvalidOperationException.
            if (platform == Platform.Jira)
                return embeddedImageSyncFacades.First(x => x.GetType().Name == "JiraToTfsEmbeddedImageSyncFacade");
            if (platform == Platform.Tfs)
                return embeddedImageSyncFacades.First(x => x.GetType().Name == "TfsToJiraEmbeddedImageSyncFacade");
            throw new InvalidOperationException(
                $"Cannot find instance of {nameof(IEmbeddedImageSyncFacade)} for provided parameter {platform}");
        }
    }
}
