/*
 * Persisted name and value of one checkin note belonging to a TfsChangeSet. The value is passed
 * through Truncate(4000) to fit its column, and Clone copies name and value onto a new parent.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.TeamFoundation.VersionControl.Client;
using ZaldaLor.Synchronizer.Extensions;

namespace ZaldaLor.Synchronizer.Domain.scan
{
    public class TfsCheckinNote
    {
        public TfsCheckinNote(CheckinNoteFieldValue cnote)
        {
            Name = cnote.Name;
            // Issue scanning in TfsChangeSet reads the untruncated note value, so keys past the
            // 4000-character cut are still found.
            Value = cnote.Value.Truncate(4000);
        }

        public TfsCheckinNote()
        {
        }

        public int Id { get; set; }

        [MaxLength(500)]
        public string Name { get; set; }

        [MaxLength(4000)]
        public string Value { get; set; }

        public virtual TfsChangeSet TfsChangeSet { get; set; }

        /// <summary>
        /// Id stays zero, so the copy is a new row owned by newChangeSet.
        /// </summary>
        public TfsCheckinNote Clone(TfsChangeSet newChangeSet)
        {
            return new TfsCheckinNote
                   {
                       Name = Name,
                       Value = Value,
                       TfsChangeSet = newChangeSet
                   };
        }
    }
}
