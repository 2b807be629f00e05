/*
 * Turns user identities from three client types into one record of a unique name, a display name
 * and an optional email.
 */
using System;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.VisualStudio.Services.Graph.Client;
using IdType = Microsoft.VisualStudio.Services.Identity.Identity;

namespace ZaldaLor.Synchronizer.Models.Tfs
{
   public class TfsUserIdentity
   {
      public string UniqueName { get; }
      public string DisplayName { get; }
      public string? Email { get; }

      /// <summary>
      /// This constructor has no null check, so a null identity fails on the first property read.
      /// </summary>
      public TfsUserIdentity(TeamFoundationIdentity teamFoundationIdentity)
      {
         UniqueName = teamFoundationIdentity.UniqueName;
         DisplayName = teamFoundationIdentity.DisplayName;
         Email = teamFoundationIdentity.GetProperty("Mail")?.ToString();
      }

      public TfsUserIdentity(GraphUser graphUser, bool isUniqueDisplayName = true)
      {
         if (graphUser == null)
         {
            throw new ArgumentNullException(nameof(graphUser));
         }
         
         UniqueName = graphUser.PrincipalName;
         // When display names are not unique, the principal name is appended: display name D with
         // principal P becomes "D <P>".
         DisplayName = isUniqueDisplayName ? graphUser.DisplayName: graphUser.DisplayName + " <" + graphUser.PrincipalName + ">";
         Email = graphUser.MailAddress;
      }

      public TfsUserIdentity(IdType identity)
      {
         if (identity == null)
         {
            throw new ArgumentNullException(nameof(identity));
         }

         DisplayName = identity.DisplayName;
         // Both Email and UniqueName are taken from ProviderDisplayName.
         Email = identity.ProviderDisplayName;
         UniqueName = identity.ProviderDisplayName;
      }
   }
}
