// Stand-in for the MeldaRix API client library: extension methods on requests (MeldaRix.Api.Client.Extensions).
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using MeldaRix.Api.Client.Requests;

namespace MeldaRix.Api.Client.Extensions
{
    public static class QueryExtensions
    {
        /// <summary>
        /// Selects the property the expression reads, e.g. user => user.Account.PlanName.
        /// </summary>
        public static IQuery<T> Select<T>(this IQuery<T> query, Expression<Func<T, object>> selector) where T : class
        {
            // Value-typed properties come wrapped in a conversion to object.
            var body = selector.Body is UnaryExpression convert ? convert.Operand : selector.Body;
            var path = new List<string>();
            for (var member = body as MemberExpression; member != null; member = member.Expression as MemberExpression)
            {
                path.Insert(0, member.Member.Name);
            }

            ((Query<T>)query).selected.Add(path.ToArray());
            return query;
        }
    }
}
