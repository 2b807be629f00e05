using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    /// <summary>
    /// Maps internal <see cref="ValueMapping"/> to its representation in json contract.
    /// <typeparam name="ValueMappingType">Type of mapping value for internal type - could be a <see cref="string"/>
    /// or a <see cref="int"/>.</typeparam>
    /// </summary>
    public interface IValueMappingMapper<ValueMappingType>
    {
        /// <summary>
        /// Returns the internal value of a single mapping.
        /// </summary>
        ValueMappingType Map(ValueMapping valueMapping);
    }
}
