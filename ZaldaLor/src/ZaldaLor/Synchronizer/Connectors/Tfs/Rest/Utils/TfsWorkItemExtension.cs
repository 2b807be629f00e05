/*
 * Takes a REST work item's project id from its URL by returning the first GUID-shaped text found
 * there. An empty URL and a URL with no match both throw ArgumentException.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using ZaldaLor.Synchronizer.Extensions;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Utils;

public static class TfsWorkItemExtension
    {
        /// <summary>
        /// Matches 32 hex digits in 8-4-4-4-12 groups, ignoring case, with each hyphen optional.
        /// Example: "…/_apis/…/a1b2c3d4-…" matches, as do 32 bare hex digits.
        /// </summary>
        private static readonly Regex Pattern = new Regex(@"[0-9a-f]{8}[-]?([0-9a-f]{4}[-]?){3}[0-9a-f]{12}", RegexOptions.IgnoreCase);
        
        public static string ProjectId(this WorkItem value)
        {
            if(value.Url.IsNullOrEmpty())
            {
                throw new ArgumentException("Url can't be null", nameof(value));
            }

            var result = Pattern.Match(value.Url);
            if (result.Success)
            {
                // Only the first match is returned, so any GUID appearing earlier in the URL wins
                // over later ones.
                return result.Value;
            }

            throw new ArgumentException("Url does not contain projectId", nameof(value));
        }
    }
