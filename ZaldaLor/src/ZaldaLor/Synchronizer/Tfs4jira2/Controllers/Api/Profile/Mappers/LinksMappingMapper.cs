/*
 * Copies one stored link-type pairing into an API links entry: the Jira and TFS link type ids plus
 * the inverted-direction flag.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using Synchronizer.WebApi.Contracts;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    public class LinksMappingMapper : ILinksMappingMapper
    {
        public LinksMapping Map(ItemsLinkTypesMapping mapping)
        {
            return new LinksMapping
            {
                JiraLinkTypeId = mapping.JiraLinkType,
                TfsLinkTypeId = mapping.TfsLinkType,
                IsLinkDirectionInverted = mapping.IsLinkDirectionInverted,
            };
        }
    }
}
