using System;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.MarkupConverter.Converters.Steps;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.RichTextCaster
{
    /// <summary>
    /// Picks the caster for an HTML work item field: test steps get the steps caster, a mapping
    /// "without conversion" copies the value, and every other one converts between HTML and Jira
    /// markup. Comments always convert.
    /// </summary>
    public class RichTextCasterFactory
    {
        private const string TFS_TEST_STEPS_FIELD = "Microsoft.VSTS.TCM.Steps";

        private readonly IConfigService configService;
        private readonly StepsToMarkupConverter stepsToMarkupConverter;

        public RichTextCasterFactory(IConfigService configService, StepsToMarkupConverter stepsToMarkupConverter)
        {
            this.configService = configService ?? throw new ArgumentNullException(nameof(configService));
            this.stepsToMarkupConverter = stepsToMarkupConverter ?? throw new ArgumentNullException(nameof(stepsToMarkupConverter));
        }

        public TfsCaster GetTfsRichTextCaster(SynchronizationContext context, FieldMapping mapping)
        {
            if (TFS_TEST_STEPS_FIELD.Equals(mapping.TfsField))
            {
                return new TfsTestStepsCaster(stepsToMarkupConverter);
            }
            if (mapping.MappingMode == FieldMapping.MAPPING_MODE_WITHOUT_CONVERSION)
            {
                return new TfsRichTextCasterWithoutConversion(context, mapping);
            }
            return new TfsRichTextCasterWithConversion(configService, context);
        }

        public TfsCaster GetTfsCommentsRichTextCaster()
        {
            return new TfsRichTextCasterWithConversion(configService);
        }
    }
}
