/*
 * Project identity made of a display name and a string id, not a numeric one.
 */
namespace ZaldaLor.Synchronizer.Connectors.Generic.Models
{
    public interface IProject
    {
        string Name { get; }
        string Id { get; }
    }
}
