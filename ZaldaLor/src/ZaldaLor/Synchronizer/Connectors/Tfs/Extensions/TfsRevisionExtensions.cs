/*
 * Reads a field's value from a dictionary or a TFS FieldCollection, cast to T, and returns
 * default(T) when the field name is absent.
 */
using System.Collections;
using System.Collections.Generic;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Extensions
{
    public static class TfsRevisionExtensions
    {
        public static T GetFieldValueOrDefault<T>(this IDictionary<string, object> fields, string fieldName)
        {
            // The cast is unconditional, so a value that is present but of an incompatible type
            // throws.
            return fields.Keys.Contains(fieldName) ? (T)fields[fieldName] : default;
        }

        public static T GetFieldValueOrDefault<T>(this FieldCollection fields, string fieldName)
        {
            return fields.Contains(fieldName) ? (T)fields[fieldName].Value : default;
        }
    }
}
