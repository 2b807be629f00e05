/*
 * Records one synchronization failure between an issue given as JSON and a work item. Times are
 * kept in UTC and text is cut to column limits. The constructor reads whichever of issue and work
 * item is non-null, takes direction and message from the exception, and adds mapping columns when
 * FieldMapper returns a mapping. Merge refreshes an existing record from a newer one.
 */
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Helpers;
using ZaldaLor.Synchronizer.Mapping;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;

namespace ZaldaLor.Synchronizer.Domain.Entity
{
    public partial class SynchronizationError
    {
        public int Id { get; set; }

        public DateTime TimestampUtc { get; set; }

        public string ErrorDetails { get; private set; }

        [MaxLength(500)]
        public string ErrorSummary { get; private set; }

        public int FieldMappingId { get; set; }

        [MaxLength(255)]
        public string JiraField { get; set; }

        [MaxLength(500)]
        public string TfsField { get; set; }

        [MaxLength(500)]
        public string JiraType { get; set; }

        [MaxLength(255)]
        public string JiraCustomFieldName { get; set; }

        [MaxLength(500)]
        public string TfsType { get; set; }

        /// <summary>
        /// Holds the issue update time as text, written and parsed only through
        /// JiraIssueUpdateDate.
        /// </summary>
        [StringLength(27)]
        public string JiraIssueUpdateDateUtcString { get; set; }

        public int TfsWorkItemRevision { get; set; }

        public int Direction { get; set; }

        public SyncProfile SyncProfile { get; set; }


        [NotMapped]
        public DateTime Timestamp
        {
            get { return TimestampUtc.ToLocalTime(); }
            // Converts to UTC on write, so DateTime.Now is stored as UTC and read back as local
            // time.
            set { TimestampUtc = value.ToUniversalTime(); }
        }

        [NotMapped]
        public SynchronizationDirection SynchronizationDirection
        {
            // The plain cast accepts any int, including values with no named direction member.
            get { return (SynchronizationDirection)Direction; }
            set { Direction = (int)value; }
        }

        [NotMapped]
        public DateTime JiraIssueUpdateDate
        {
            // A null string reads back as default(DateTime) without local conversion, so a record
            // built with a null issue reports DateTime.MinValue.
            get { return JiraIssueUpdateDateUtcString == null ? default(DateTime) : DateTimeUtils.FromFullPrecisionString(JiraIssueUpdateDateUtcString).ToLocalTime(); }
            set { JiraIssueUpdateDateUtcString = value.ToUniversalTime().ToFullPrecisionString(); }
        }

        public SynchronizationError()
        {
        }

        public SynchronizationError(JToken issue, IItem workItem, SynchronizationException exception)
        {
            if (issue != null)
            {
                this.JiraIssueKey = issue["key"].Value<string>();
                this.JiraIssueUpdateDate = issue["fields"]["updated"].Value<DateTime>();
            }

            if (workItem != null)
            {
                this.TfsWorkItemId = workItem.Id.ToString(CultureInfo.InvariantCulture);
                this.TfsWorkItemRevision = workItem.Revision;
            }

            // The exception must be non-null; every remaining step dereferences it.
            this.SynchronizationDirection = exception.Direction;
            this.Timestamp = DateTime.Now;
            this.SetErrorSummary(exception.Message);
            this.SetErrorDetails(exception.ToString());

            // When no mapping is found, FieldMappingId stays 0 and the mapping strings stay null.
            var mapping = FieldMapper.GetFieldMappingFrom(exception);

            if (mapping != null)
            {
                this.FieldMappingId = mapping.Id;
                this.TfsField = mapping.TfsField;
                this.JiraField = mapping.JiraField;
                this.TfsType = mapping.TfsType;
                this.JiraType = mapping.JiraType;
                this.JiraCustomFieldName = mapping.JiraCustomFieldName;
            }
        }

        protected void SetErrorDetails(string errorDetails)
        {
            // Truncate keeps long stack traces within the column limit, so saving does not fail on
            // length.
            this.ErrorDetails = errorDetails.Truncate(FieldLength.ErrorDetails);
        }

        protected void SetErrorSummary(string summary)
        {
            this.ErrorSummary = summary.Truncate(FieldLength.ErrorSummary);
        }

        /// <summary>
        /// Id, direction, identifiers, revision and issue update date are left as they were, so the
        /// same record is reused for a repeated failure.
        /// </summary>
        public void Merge(SynchronizationError that)
        {
            this.Timestamp = that.Timestamp;
            // Passing values through the setters applies truncation again.
            this.SetErrorSummary(that.ErrorSummary);
            this.SetErrorDetails(that.ErrorDetails);
            this.FieldMappingId = that.FieldMappingId;
            this.TfsField = that.TfsField;
            this.TfsType = that.TfsType;
            this.JiraField = that.JiraField;
            this.JiraType = that.JiraType;
            this.JiraCustomFieldName = that.JiraCustomFieldName;
        }
    }
}
