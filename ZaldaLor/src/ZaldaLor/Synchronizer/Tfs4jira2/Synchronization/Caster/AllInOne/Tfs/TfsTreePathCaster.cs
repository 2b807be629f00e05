/*
 * Converts TFS tree-path fields, whose parts are joined by backslashes, according to the mapping
 * mode. In copy-last-part mode only the last path part goes into the intermediate value. Writing
 * in that mode must find the single allowed tree path that ends with the given part, using the
 * project from the profile and the sprint source's allowed values for the field. In other modes
 * the full path passes unchanged in both directions. The constructor takes both sources from the
 * context's TFS connector, so the context and connector must exist at construction.
 */
using System.Linq;
using System.Threading;
using ZaldaLor.Synchronizer.Connectors.Generic.Sources;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using System;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs
{
    public class TfsTreePathCaster : TfsCaster
    {
        private readonly SynchronizationProfile synchronizationProfile;
        readonly FieldMapping mapping;
        readonly ISprintSource sprintSource;
        private readonly IProjectsSource projectsSource;
        
        public TfsTreePathCaster(SynchronizationContext context,FieldMapping mapping)
        {
            projectsSource = context.TfsConnector.GetProjectsSource();
            sprintSource = context.TfsConnector.GetSprintSource();
            synchronizationProfile = context.SynchronizationProfile;
            this.mapping = mapping;
        }

        public IntermediateFieldValue TfsValueToIntermediateValue(object tfsValue)
        {
            if (tfsValue == null)
            {
                return new IntermediateFieldValue();
            }
            var tfsTreePath = tfsValue.ToString();
            // A path with no backslash, such as "Proj", splits into one part and counts as a
            // root-level value.
            var isFirstLevelValue = tfsTreePath.Split('\\').Length.Equals(1);
            // In copy-last-part mode a root-level value gives an empty result. So "Proj" yields
            // nothing, while "Proj\Team" yields "Team".
            if (tfsTreePath.Length == 0 || (isFirstLevelValue && mapping.MappingMode == FieldMapping.MAPPING_MODE_COPY_LAST_PATH_PART))
            {
                return new IntermediateFieldValue();
            }
            if (mapping.MappingMode == FieldMapping.MAPPING_MODE_COPY_LAST_PATH_PART)
            {
                return new IntermediateFieldValue(tfsTreePath.Split('\\').Last());
            }
            return new IntermediateFieldValue(tfsTreePath);
        }

        public object IntermediateValueToTfsValue(IntermediateFieldValue value, CancellationToken cancellationToken)
        {
            // A null or empty first string, or an empty list, all write an empty string.
            if (value.Value.Count == 0 || value.Value[0] == "" || value.Value[0] == null)
            {
                return "";
            }
            if (mapping.MappingMode != FieldMapping.MAPPING_MODE_COPY_LAST_PATH_PART)
            {
                return value.Value[0];
            }

            // A backslash would turn the value into a path instead of a single last part, and then
            // no label's last part could equal it.
            if (value.Value[0].Contains('\\'))
            {
                throw new Exception(
                    "Jira field mapped to TFS TreePath field in mode 'Copy last part of TFS tree path' cannot contain the backslash '\\' character. Please remove this character from Jira value: '" +
                    value.Value[0] + "'");
            }

            var project = projectsSource.GetProjectById(synchronizationProfile.TfsProject);
            // Each allowed label's last part is compared exactly with the value, case included.
            // For example, "Sprint 1" matches both "Proj\R1\Sprint 1" and "Proj\R2\Sprint 1".
            var treePaths = sprintSource.GetTreePathFieldAllowedValues(
                project.Id,
                mapping.TfsField,
                synchronizationProfile,
                cancellationToken
                ).ToList().FindAll(treePath => treePath.Label.Split('\\').Last() == value.Value[0]);

            if (treePaths.Count == 0)
            {
                throw new Exception("No TreePath allowed value ending with '" + value.Value[0] +
                                    "' was found for field " + mapping.TfsField);
            }

            // An ambiguous match fails and lists every candidate rather than picking one.
            if (treePaths.Count > 1)
            {
                var paths = string.Join(", ", treePaths.Select(x => x.Label));
                throw new Exception("There is more than one TreePath allowed values ending with '" + value.Value[0] +
                                    "' for field " + mapping.TfsField + ": " + paths +
                                    ". Change their names so that they will be unique.");
            }
            // The full matching label is written, not the last part that was received.
            return treePaths.First().Label;
        }
    }
}
