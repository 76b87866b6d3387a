/*
 * Keeps each user placeholder as an expression, which is passed to the API query's Select, and as
 * a compiled delegate, which is run on the returned user.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Survey
{
    public class UserSurveyMetadataField
    {
        public String Name { get; }
        public Expression<Func<User, object>> SelectExpression { get; }
        public Func<User, object> Func { get; }

        public UserSurveyMetadataField(string name, Expression<Func<User, object>> expression)
        {
            Name = name;
            SelectExpression = expression;
            // Compiled once here rather than on every lookup.
            Func = expression.Compile();
        }
    }

    public class UserSurveyMetadataMap : Dictionary<string, UserSurveyMetadataField>
    {
        public UserSurveyMetadataMap()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>
        /// Lets collection initializers pass plain lambdas. A duplicate name throws, as
        /// Dictionary.Add does.
        /// </summary>
        public void Add(string name, Expression<Func<User, object>> expression)
        {
            base.Add(name, new UserSurveyMetadataField(name, expression));
        }
    }
}
