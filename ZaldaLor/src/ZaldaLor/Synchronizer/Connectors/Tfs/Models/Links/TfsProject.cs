/*
 * A project identified by an id and a name. Both are required, and a null for either throws
 * ArgumentNullException in the constructor.
 */
using System;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links
{
    public class TfsProject : IProject
    {
        public string Name { get; }

        public string Id { get; }

        public TfsProject(string id, string name)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            Name = name ?? throw new ArgumentNullException(nameof(name));
        }
    }
}
