/*
 * Holds a project key and a project type, and supplies only the key as the text to hash, so two
 * projects with the same key hash alike whatever their type. Dispose does nothing.
 */
using System;
using ZaldaLor.Synchronizer.Utils.Jira;

namespace ZaldaLor.Synchronizer.Common.Hash
{
    public class JiraProject : IDisposable, IHashable
    {
        public string ProjectKey { get; private set; }

        public JiraProjectTypeKey JiraProjectTypeKey { get; set; }

        public JiraProject(string projectKey, JiraProjectTypeKey jiraProjectType)
        {
            ProjectKey = projectKey;
            JiraProjectTypeKey = jiraProjectType;
        }

        private JiraProject(string projectKey)
        {
            ProjectKey = projectKey;
        }

        public string GetStringToHash()
        {
            return ProjectKey;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Lets a bare string stand in for a project; the private constructor it uses leaves
        /// JiraProjectTypeKey unset.
        /// </summary>
        public static implicit operator JiraProject(string projectKey)
        {
            return new JiraProject(projectKey);
        }
    }
}
