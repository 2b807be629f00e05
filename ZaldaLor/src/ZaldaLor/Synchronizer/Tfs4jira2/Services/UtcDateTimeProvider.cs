/*
 * Supplies the current time in UTC through IDateTimeProvider.
 */
using System;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services
{
	public class UtcDateTimeProvider : IDateTimeProvider
	{
		public DateTime Now() => DateTime.UtcNow;
	}
}
