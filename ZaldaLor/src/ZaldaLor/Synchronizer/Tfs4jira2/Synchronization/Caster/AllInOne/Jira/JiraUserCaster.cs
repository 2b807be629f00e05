/*
 * Converts Jira user fields to and from an intermediate value that carries a TFS user identity. In
 * the convert-types mode, Jira Cloud profiles (OnDemandJira) match users by email and write Jira
 * account ids, while server profiles match by login name in both directions. The copy-display-name
 * mode only reads the Jira displayName. Every Jira value written goes through
 * ConvertUserStringToJiraValue, which checks allowed values and wraps the string in the field's
 * JSON shape.
 */
using JetBrains.Annotations;
using LanguageExt.UnsafeValueAccess;
using log4net;
using Microsoft.TeamFoundation.Framework.Client;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Users;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Models.Tfs;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using Newtonsoft.Json.Linq;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
	public class JiraUserCaster : IJiraCaster
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(DefaultJiraValueCaster));

		[NotNull] private readonly JiraUsersProvider jiraUsersProvider;
		[NotNull] private readonly TfsIdentityCaster tfsIdentityCaster;

		public JiraUserCaster([NotNull] JiraUsersProvider jiraUsersProvider, [NotNull] TfsIdentityCaster tfsIdentityCaster)
		{
			this.jiraUsersProvider = jiraUsersProvider ?? throw new ArgumentNullException(nameof(jiraUsersProvider));
			this.tfsIdentityCaster = tfsIdentityCaster ?? throw new ArgumentNullException(nameof(tfsIdentityCaster));
		}

		public IntermediateFieldValue JiraValueToIntermediateValue([NotNull] SynchronizationContext context, 
		                                                           [NotNull] JiraValue jiraValue,
		                                                           [NotNull] FieldMapping mapping, 
		                                                           [NotNull] JiraFieldMeta fieldMeta)
		{
			// Any field not flagged as a user field is rejected before the mode is checked, so a
			// wrong mapping fails early.
			if(!fieldMeta.UserNameField)
			{
				throw new MappingException("This is not an user field, wrong mapping configured.", mapping);
			}

			switch(mapping.MappingMode)
			{
				case FieldMapping.MAPPING_MODE_CONVERT_TYPES:
					var source = context.TfsConnector.GetUsersSource();
					List<string> rawJiraUser;
					TfsUserIdentity emailUserIdentity;

					// Cloud values are read as email addresses and server values as login names,
					// and the TFS identity is looked up the same way. A null identity is passed on
					// unchanged.
					if (context.SyncProfile.OnDemandJira)
					{
						rawJiraUser = JiraValues.ExtractEmailListFromJiraValue(jiraValue.Value, fieldMeta);
						emailUserIdentity = tfsIdentityCaster.GetTfsUserIdentityFromEmailAddress(context.SyncProfile, source, rawJiraUser);
					}
					else
					{
						rawJiraUser = JiraValues.ExtractStringListFromJiraValue(jiraValue.Value, fieldMeta);
						emailUserIdentity = tfsIdentityCaster.GetTfsUserIdentityFromLoginName(context.SyncProfile, source, rawJiraUser);
					}

					// Only the first extracted user is logged.
					Log.Debug($"JiraValueToIntermediateValue: attempted to convert user field from \"{(rawJiraUser.IsNullOrEmpty() ? "<empty>" : rawJiraUser[0])}\" to TFS user identity. Received \"{(emailUserIdentity == null ? "<null>" : emailUserIdentity.UniqueName)}\"");
					return new IntermediateFieldValue(emailUserIdentity);
				case FieldMapping.MAPPING_MODE_COPY_USER_DISPLAY_NAME:
					// The displayName is read only when the JSON token has child values. An empty
					// or scalar token gives a null intermediate value.
					var jiraDisplayName = jiraValue.Value.HasValues ? jiraValue.Value["displayName"]?.Value<string>() : null;
					return new IntermediateFieldValue(jiraDisplayName);
				default:
					throw new MappingException("Wrong mapping mode configured for user field.", mapping);
			}
		}

		public Newtonsoft.Json.Linq.JToken IntermediateValueToJiraValue([NotNull] SyncProfile syncProfile,
																		[NotNull] IntermediateFieldValue value,
																		[NotNull] FieldMapping mapping,
																		[NotNull] JiraFieldMeta fieldMeta)
		{
			switch(mapping.MappingMode)
			{
				case FieldMapping.MAPPING_MODE_CONVERT_TYPES:
					if (syncProfile.OnDemandJira)
					{
						return IntermediateValueToJiraCloud(syncProfile, value, fieldMeta);
					}
					else
					{
						return IntermediateValueToJiraServer(syncProfile, value, fieldMeta);
					}
				case FieldMapping.MAPPING_MODE_COPY_USER_DISPLAY_NAME:
					throw new NotImplementedException("Setting user in Jira by DisplayName is not available");
				default:
					// Any other mapping mode skips identity lookup and writes the raw intermediate
					// value directly.
					return ConvertUserStringToJiraValue(value.RawValue, fieldMeta);
			}
		}

		private Newtonsoft.Json.Linq.JToken IntermediateValueToJiraCloud(SyncProfile syncProfile, IntermediateFieldValue value, JiraFieldMeta fieldMeta)
		{
			// A missing TFS identity writes a null user value instead of looking up a Jira user.
			if (value.TfsUserIdentity == null)
			{
				return ConvertUserStringToJiraValue(null, fieldMeta);
			}

			string email = value.TfsUserIdentity.Email;
			var optionalUserInfo = jiraUsersProvider.GetUserForProfileByEmail(new SynchronizationProfile(syncProfile), email);
			// Throws MappingException when no Jira user has this email or the user has no account
			// id, so the unchecked reads below find both values.
			AssertJiraUserInfoHasAccountId(optionalUserInfo);

			string accountId = optionalUserInfo.ValueUnsafe().AccountId.ValueUnsafe();
			Log.Debug($"IntermediateValueToJiraCloud: attempted to convert intermediate value from \"{(value.TfsUserIdentity != null ? value.TfsUserIdentity.UniqueName : "<null>")}\" to Jira value. Received \"{accountId}\"");
			return ConvertUserStringToJiraValue(accountId, fieldMeta);
		}

		private void AssertJiraUserInfoHasAccountId(LanguageExt.Option<ZaldaLor.Synchronizer.Models.JiraUserInfo> jiraUserInfo)
		{
			// Returns normally only when a user with an account id is present, and throws
			// MappingException otherwise.
			jiraUserInfo
					.Some(jui =>
							jui.AccountId.IfNone(() => { throw new MappingException($"User by email found but without account id"); }))
					.None(() =>
							{ throw new MappingException($"TFS user mail does not exists in Jira Cloud mail database (or user has it hidden)"); });
		}

		private Newtonsoft.Json.Linq.JToken IntermediateValueToJiraServer(SyncProfile syncProfile, IntermediateFieldValue value, JiraFieldMeta fieldMeta)
		{
			// The login may be null, and a null login is still passed on and written as a null
			// value.
			string login = tfsIdentityCaster.GetUserLoginFromTfsIdentity(syncProfile, value.TfsUserIdentity, value.Value);

			Log.Debug($"IntermediateValueToJiraServer: attempted to convert intermediate value from \"{(value.TfsUserIdentity != null ? value.TfsUserIdentity.UniqueName : "<null>")}\" to Jira value. Received \"{login ?? "<null>"}\"");
			return ConvertUserStringToJiraValue(login, fieldMeta);
		}

		private JToken ConvertUserStringToJiraValue(string value, JiraFieldMeta fieldMeta)
		{
			// The allowed-values check runs before wrapping, for null values too.
			AllowedValuesExtension.AllowedValueConstraint(fieldMeta).Check(value);
			// Compound fields get an object keyed by the field's attribute name; for example,
			// attribute "name" with "u1" gives {"name":"u1"}. Otherwise a bare JSON value is
			// returned.
			if(fieldMeta.HasCompoundValue)
			{
				JObject o = new JObject();
				o[fieldMeta.CompoundValueAttributeName] = value;
				return o;
			}
			else
			{
				JValue v = new JValue(value);
				return v;
			}
		}
	}
}
