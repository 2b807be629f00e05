/*
 * Wraps a TFS RevisionCollection as IRevision values, converting every Revision into a
 * TfsSoapRevision once, in the constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Models
{
    public class TfsSoapRevisionCollection : IRevisionCollection
    {
        private readonly IEnumerable<TfsSoapRevision> revisionCollection;


        public TfsSoapRevisionCollection(RevisionCollection revisionCollection)
        {
            if (revisionCollection == null)
            {
                throw new ArgumentNullException("revisionCollection");
            }

            // ToList runs the conversion now, so later enumerations reuse the same snapshot
            // objects and never go back to the TFS collection.
            this.revisionCollection = revisionCollection.Cast<Revision>().Select(revision => new TfsSoapRevision(revision)).ToList();
        }

        public IEnumerator<IRevision> GetEnumerator()
        {
            return revisionCollection.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
