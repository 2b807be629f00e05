using Synchronizer.WebApi.Contracts;
using Synchronizer.WebApi.Contracts.Enums;
using Xunit;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Extensions;

namespace Synchronizer.Tests
{
    public class ContractsTests
    {
        [Fact]
        public void Default_behaviour_from_the_api_becomes_the_stored_marker_or_value()
        {
            // An action wins over a value and turns into the marker the synchronizer reads.
            Assert.Equal("-empty-", new DefaultBehaviour<UsersAction> { Action = UsersAction.EmptyField, Value = "jdoe" }.GetInternalModelCastedActionOrValue());
            Assert.Equal("-error-", new DefaultBehaviour<ValuesAction> { Action = ValuesAction.Error }.GetInternalModelCastedActionOrValue());
            Assert.Equal("-skip-", new DefaultBehaviour<ItemTypeAction> { Action = ItemTypeAction.Skip }.GetInternalModelCastedActionOrValue());
            Assert.Equal("-error-", new DefaultBehaviour<StatusAction> { Action = StatusAction.Error }.GetInternalModelCastedActionOrValue());
            Assert.Equal("-skip-", new DefaultBehaviour<SubtasksAction> { Action = SubtasksAction.Skip }.GetInternalModelCastedActionOrValue());
            // Without an action the literal default is stored, and nothing when neither is given.
            Assert.Equal("Bug", new DefaultBehaviour<ItemTypeAction> { Value = "Bug" }.GetInternalModelCastedActionOrValue());
            Assert.Null(new DefaultBehaviour<ValuesAction>().GetInternalModelCastedActionOrValue());
        }
    }
}
