/*
 * Defines the default placeholder names that survey URLs may use, and how each is read from the
 * tool description or the signed-in user's record. Several names are aliases for one value, and
 * both maps match names regardless of case.
 */
using System;
using System.Collections.Generic;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Survey
{
    public static class SurveyMetadataMap
    {
        public static readonly ToolSurveyMetadataMap DefaultToolSurveyMetadataMap = new ToolSurveyMetadataMap {
            { "tool", (tool => tool.Name) },
            { "toolname", (tool => tool.Name) },
            { "version", (tool => tool.Version) },
            { "toolversion", (tool => tool.Version) },
            { "os", (tool => tool.OperatingSystem) },
            { "osversion", (tool => tool.OperatingSystem) },
        };

        /// <summary>
        /// Each lambda becomes an expression tree through the map's Add overload, so it can also
        /// narrow the user query. The account-based entries read nested Account properties.
        /// </summary>
        public static readonly UserSurveyMetadataMap DefaultUserSurveyMetadataMap = new UserSurveyMetadataMap {
            { "user", (user => user.Email) },
            { "name", (user => user.Email) },
            { "username", (user => user.Email) },
            { "email", (user => user.Email) },
            { "account", (user => user.Account.Subdomain) },
            { "company", (user => user.Account.Subdomain) },
            { "subdomain", (user => user.Account.Subdomain) },
            { "industry", (user => user.Account.Preferences.IndustryCode) },
            { "industrycode", (user => user.Account.Preferences.IndustryCode) },
            { "plan", (user => user.Account.PlanName) },
            { "planname", (user => user.Account.PlanName) },
        };
    }

    /// <summary>
    /// Describes the running tool: AppCode selects which survey to fetch, and the other properties
    /// fill placeholders.
    /// </summary>
    public class Tool
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public AppCodes AppCode { get; set; }
        public string OperatingSystem { get; set; }
    }

    public class ToolSurveyMetadataMap : Dictionary<string, Func<Tool, object>>
    {
        /// <summary>
        /// Case-insensitive keys let a placeholder written as TOOL match the tool entry.
        /// </summary>
        public ToolSurveyMetadataMap()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
