 /*
  * Converts TFS string fields, including identity-valued ones, to and from the intermediate list
  * form. Reading resolves an IdentityRef to the display name of the matching allowed user and
  * casts any other value to string. The text is then split into a list: System.Tags on semicolons,
  * other fields on the mapping's separator. The intermediate value keeps both the list and the
  * unsplit text, with the context's work item id. Writing joins the list back with the separator.
  */
 using System;
 using System.Linq;
 using System.Threading;
 using System.Text.RegularExpressions;
 using HtmlAgilityPack;
 using log4net;
 using ZaldaLor.Synchronizer.Domain.Entity;
 using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
 using ZaldaLor.Synchronizer.Exceptions;
 using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Users;
 using ZaldaLor.Synchronizer.Mapping;
 using LanguageExt;
 using Microsoft.VisualStudio.Services.WebApi;
 using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs
{
    public class TfsStringCaster : TfsCaster
    {
        private readonly FieldMapping mapping;
        private readonly ITfsUsersSynchronizationSource userSource;
        private readonly SynchronizationContext context;
        
        public TfsStringCaster(FieldMapping mapping, ITfsUsersSynchronizationSource userSource, SynchronizationContext context)
        {
            this.mapping = mapping;
            this.userSource = userSource;
            this.context = context;
        }

        public IntermediateFieldValue TfsValueToIntermediateValue(object tfsValue)
        {
            if (tfsValue == null)
            {
                return new IntermediateFieldValue();
            }

            string tfsValueStringResolved;
            if (!(tfsValue is IdentityRef identityRef))
            {
                // A value that is neither a string nor an IdentityRef fails this cast with
                // InvalidCastException.
                tfsValueStringResolved = (string) tfsValue;
            }
            else
            {
                // Reading takes no token, so this lookup cannot be cancelled.
                tfsValueStringResolved = ResolveUserBasedOnAllowedValues(identityRef, CancellationToken.None);
            }

            if (tfsValueStringResolved.Length == 0)
            {
                // An empty result carries no work item id, unlike the non-empty results below.
                return EmptyIntermediateValue();
            }

            List<string> valueInCaseOfSimpleValue = mapping.TfsField == "System.Tags"
                ? TagsList(tfsValueStringResolved)
                : SimpleValuesList(mapping, tfsValueStringResolved);
            // The context is dereferenced without a check here, so it must be set whenever a
            // non-empty value is read.
            return new IntermediateFieldValue(valueInCaseOfSimpleValue, tfsValueStringResolved, context.TfsWorkItemId);
        }

        private string ResolveUserBasedOnAllowedValues(IdentityRef identityRef, CancellationToken cancellationToken)
        {
            // Unique names are compared with case-sensitive string Equals. When no allowed
            // identity matches, Match throws IdentityNotFoundException instead of returning a
            // value.
            return userSource.AllowedUserIdentities(cancellationToken)
                .Find(identity => identity.UniqueName.Equals(identityRef.UniqueName))
                .Match(
                    Some: (identity) => identity.DisplayName,
                    None: () => throw new IdentityNotFoundException("Identity " + identityRef.UniqueName + " not found.")
                );
        }

        private static List<string> SimpleValuesList(FieldMapping mapping, string tfsValueAsString)
        {
            // Spaces are stripped from the separator and any whitespace after it is consumed, so
            // "a; b" with "; " yields "a" and "b". The separator is matched literally, and
            // it must not be null here.
            return Regex.Split(tfsValueAsString, Regex.Escape(mapping.TfsListSeparator.Replace(" ", "")) + "\\s*").ToList();
        }

        private static List<string> TagsList(string tfsValueAsString)
        {
            // For example, "New tag; urgent" gives "New_tag" and "urgent". A trailing semicolon
            // leaves an empty last entry.
            return Regex.Split(tfsValueAsString, ";\\s*").ToList().Select(x => x.Replace(" ", "_")).ToList();
        }

        private static IntermediateFieldValue EmptyIntermediateValue()
        {
            return new IntermediateFieldValue();
        }
        public object IntermediateValueToTfsValue(IntermediateFieldValue value, CancellationToken cancellationToken)
        {
            // An empty list writes an empty string rather than null.
            if (value.Value.Count <= 0)
            {
                return "";
            }

            return string.Join((mapping.TfsListSeparator ?? ""), value.Value.ToArray());
        }
    }
}
