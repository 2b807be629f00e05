/*
 * Builds the footer version text from BuildInfo, and adds the synchronizer id only when the user
 * is logged in.
 */
using ZaldaLor.Synchronizer;
using System;
using System.Web;

namespace ZaldaLor.Synchronizer.Services
{
    public class BuildVersionProvider
    {
		public static string FooterMessage(bool isLoggedIn, string synchronizerGuid)
		{
			if (isLoggedIn)
			{
				return $"Version: {BuildInfo.Version} ({BuildInfo.BuildNumber}) | Id: {synchronizerGuid}";
			}
			else
			{
				return $"Version: {BuildInfo.Version} ({BuildInfo.BuildNumber})";
			}
		}
	}
}
