// Stand-in for the MeldaRix API client library: requests, run at once against the client's records.
using System;
using System.Collections.Generic;

namespace MeldaRix.Api.Client.Requests
{
    public interface IQuery
    {
        void Execute();
    }

    public interface IQuery<T>
    {
        T Execute();
    }

    public class Query : IQuery
    {
        private readonly Action run;

        public Query(Action run)
        {
            this.run = run;
        }

        public void Execute()
        {
            run();
        }
    }

    /// <summary>
    /// With properties selected, the result is a new object carrying only those, as an OData $select
    /// answer does.
    /// </summary>
    public class Query<T> : IQuery<T> where T : class, new()
    {
        private readonly Func<T> run;

        // Property paths, e.g. { "Account", "PlanName" }.
        internal readonly List<string[]> selected = new List<string[]>();

        public Query(Func<T> run)
        {
            this.run = run;
        }

        public T Execute()
        {
            var result = run();
            if (selected.Count == 0)
            {
                return result;
            }

            var answer = new T();
            foreach (var path in selected)
            {
                CopyPath(result, answer, path, 0);
            }

            return answer;
        }

        private static void CopyPath(object source, object target, string[] path, int index)
        {
            var property = source.GetType().GetProperty(path[index]);
            var value = property.GetValue(source);
            if (value == null || index == path.Length - 1)
            {
                property.SetValue(target, value);
                return;
            }

            var child = property.GetValue(target) ?? Activator.CreateInstance(property.PropertyType);
            property.SetValue(target, child);
            CopyPath(value, child, path, index + 1);
        }
    }
}
