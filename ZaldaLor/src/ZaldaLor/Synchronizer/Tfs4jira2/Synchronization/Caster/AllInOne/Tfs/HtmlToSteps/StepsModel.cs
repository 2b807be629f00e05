/*
 * Collects the test steps gathered during an HTML conversion and serialises them into the steps
 * XML. Before writing, each step whose id is zero gets a new id above the highest id present. Each
 * step must hold exactly four parameterized strings. The first and last are dropped, and the
 * middle two are written HTML-encoded and trimmed, followed by an empty description.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using ZaldaLor.Synchronizer.Exceptions;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.HtmlToSteps
{
    public class StepsModel
    {
        public List<Step> Steps { get; set; }
        public Step CurrentStep { get; set; }
        /// <summary>
        /// Written as the last attribute of the steps element, so it must already reflect the ids
        /// assigned in FillIds.
        /// </summary>
        private int MaxId { get; set; }
        
        private string converted = string.Empty;

        public StepsModel()
        {
            Steps = new List<Step>();
            CurrentStep = new Step();
            MaxId = 0;
        }

        public string ConvertToXml()
        {
            // Ids are filled first so that last covers them. For example, ids 3, 0, 0 become 3, 4,
            // 5, and last is 5.
            FillIds();
            converted = string.Empty;
            converted = $"<steps id=\"0\" last=\"{MaxId}\">";
            foreach (var step in Steps)
            {
                // Any other count throws, and the XML built so far is discarded.
                if (step.ParametrizedStrings.Count != 4)
                {
                    throw new SynchronizationException(
                        "Test Steps table in Jira configured wrong, TFS test steps are not updated");
                }

                converted += $"<step type=\"ValidateStep\" id=\"{step.StepId}\">";
                // The removals change the step in place and leave two strings in it. Calling
                // ConvertToXml again on the same steps therefore fails the count check above.
                step.ParametrizedStrings.Remove(step.ParametrizedStrings.First());
                step.ParametrizedStrings.Remove(step.ParametrizedStrings.Last());
                foreach (var param in step.ParametrizedStrings)
                {
                    // The null-conditional keeps a null result from HtmlEncode from failing at
                    // Trim.
                    converted += $"<parameterizedstring isformatted=\"true\">{HttpUtility.HtmlEncode(param.Content)?.Trim()}</parameterizedstring>";
                }
                converted += "<description/>";
                converted += "</step>";
            }
            converted += "</steps>";
            return converted;
        }

        private void FillIds()
        {
            if (Steps.Count == 0)
            {
                // Max throws on an empty sequence, so an empty model returns here. Last then keeps
                // the earlier MaxId, which is zero for a new model.
                return;
            }
            MaxId = Steps.Max(step => step.StepId);
            foreach (var step in Steps.Where(step => step.StepId==0))
            {
                MaxId++;
                step.StepId = MaxId;
            }
        }
    }

    public class Step
    {
        public int StepId { get; set; }

        public List<ParametrizedString> ParametrizedStrings { get; set; }

        public string StepContent { get; set; }
        public ParametrizedString CurrentParamString { get; set; }

        public Step()
        {
            ParametrizedStrings = new List<ParametrizedString>();
            CurrentParamString = new ParametrizedString();
        }
    }

    public class ParametrizedString
    {
        public string Content { get; set; }
    }
}
