// Stand-in for the MeldaRix API client library: the entities that build requests on the client's records.
using System;
using System.Linq;
using System.Net;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace MeldaRix.Api.Client.Entities
{
    public interface IToolSurveysEntity
    {
        IQuery<ToolSurvey> GetCurrent(AppCodes appCode);
        IQuery Completed(Uri url);
    }

    public interface IUsersEntity
    {
        IQuery<User> Get();
    }

    public class ToolSurveysEntity : IToolSurveysEntity
    {
        private readonly InternalMeldaRixClient client;

        public ToolSurveysEntity(InternalMeldaRixClient client)
        {
            this.client = client;
        }

        public IQuery<ToolSurvey> GetCurrent(AppCodes appCode)
        {
            return new Query<ToolSurvey>(() =>
            {
                ToolSurvey survey;
                if (!client.CurrentSurveys.TryGetValue(appCode, out survey))
                {
                    throw new ODataException(HttpStatusCode.NotFound, string.Format("No current survey for {0}.", appCode));
                }

                // A copy, as a server sends one: the caller fills in its URL.
                return new ToolSurvey
                {
                    url = survey.url,
                    SurveyURL = survey.SurveyURL,
                    MinimumNumberOfDaysToSurveyUserAgain = survey.MinimumNumberOfDaysToSurveyUserAgain
                };
            });
        }

        public IQuery Completed(Uri url)
        {
            return new Query(() =>
            {
                if (!client.CurrentSurveys.Values.Any(survey => survey.url == url))
                {
                    throw new ODataException(HttpStatusCode.NotFound, string.Format("No survey at {0}.", url));
                }

                client.CompletedSurveys.Add(url);
            });
        }
    }

    public class UsersEntity : IUsersEntity
    {
        private readonly InternalMeldaRixClient client;

        public UsersEntity(InternalMeldaRixClient client)
        {
            this.client = client;
        }

        public IQuery<User> Get()
        {
            return new Query<User>(() =>
            {
                if (client.CurrentUser == null)
                {
                    throw new ODataException(HttpStatusCode.NotFound, "No current user.");
                }

                return client.CurrentUser;
            });
        }
    }
}
