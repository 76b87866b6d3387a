// Stand-in for the MeldaRix API client library: the client, which is also the server, keeping its records in memory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using MeldaRix.Api.Client.Entities;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Api.Client
{
    public interface IMeldaRixClient
    {
        IUsersEntity Users { get; }
    }

    public interface IInternalMeldaRixClient
    {
        IToolSurveysEntity ToolSurveys { get; }
    }

    /// <summary>
    /// Answers every request from the records below, which the caller fills in.
    /// </summary>
    public class InternalMeldaRixClient : IMeldaRixClient, IInternalMeldaRixClient
    {
        public InternalMeldaRixClient()
        {
            this.Users = new UsersEntity(this);
            this.ToolSurveys = new ToolSurveysEntity(this);
        }

        public IUsersEntity Users { get; }
        public IToolSurveysEntity ToolSurveys { get; }

        // Records. Requests may come from a timer thread, so the surveys sit in a concurrent map.
        public User CurrentUser { get; set; }
        public IDictionary<AppCodes, ToolSurvey> CurrentSurveys { get; } = new ConcurrentDictionary<AppCodes, ToolSurvey>();
        public IList<Uri> CompletedSurveys { get; } = new List<Uri>();
    }
}
