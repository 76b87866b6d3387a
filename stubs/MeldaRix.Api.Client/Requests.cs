// Stand-in for the MeldaRix API client library: requests, run by the client against its records (MeldaRix.Api.Client.Requests).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.Api.Client.Requests
{
    public interface IQuery
    {
        IQuery AddHeader(string key, string value);
        void Execute();
        Task ExecuteAsync(CancellationToken token = default(CancellationToken));
    }

    public interface IQuery<T> : IQuery
    {
        IQuery<T> WithBaseUri(Uri baseUri);
        IQuery<T> Expand(string expand);
        IQuery<T> Select(string properties);
        IQuery<T> OrderBy(string orderBy);
        IQuery<T> Top(int count);
        new T Execute();
        new Task<T> ExecuteAsync(CancellationToken token = default(CancellationToken));
    }

    /// <summary>
    /// What the client calls to run a request.
    /// </summary>
    internal interface IRunnable
    {
        void Run();
    }

    /// <summary>
    /// A request without an answer; the client runs it.
    /// </summary>
    public class Query : IQuery, IRunnable
    {
        private readonly InternalMeldaRixClient client;
        private readonly Action run;

        public Query(InternalMeldaRixClient client, Action run)
        {
            this.client = client;
            this.run = run;
        }

        // The in-memory server reads no headers.
        public IQuery AddHeader(string key, string value)
        {
            return this;
        }

        public void Execute()
        {
            client.ExecuteAsync(this).GetAwaiter().GetResult();
        }

        public Task ExecuteAsync(CancellationToken token = default(CancellationToken))
        {
            return client.ExecuteAsync(this, token);
        }

        void IRunnable.Run()
        {
            run();
        }
    }

    /// <summary>
    /// A request with an answer. With properties selected, the answer is a new object carrying only
    /// those, as an OData $select answer does.
    /// </summary>
    public class Query<T> : IQuery<T>, IRunnable where T : class
    {
        private readonly InternalMeldaRixClient client;
        private readonly Func<Query<T>, T> run;

        // Property paths, e.g. { "Account", "PlanName" }.
        internal readonly List<string[]> selected = new List<string[]>();

        public Query(InternalMeldaRixClient client, Func<Query<T>, T> run)
        {
            this.client = client;
            this.run = run;
        }

        public Uri BaseUri { get; private set; }
        public string Ordering { get; private set; }
        public int? Count { get; private set; }

        // The in-memory server reads no headers.
        public IQuery AddHeader(string key, string value)
        {
            return this;
        }

        // One server holds every record; the base names the item a request is made in.
        public IQuery<T> WithBaseUri(Uri baseUri)
        {
            BaseUri = baseUri;
            return this;
        }

        public IQuery<T> Expand(string expand)
        {
            return this;
        }

        public IQuery<T> Select(string properties)
        {
            foreach (var property in properties.Split(','))
            {
                selected.Add(property.Trim().Split('/'));
            }

            return this;
        }

        public IQuery<T> OrderBy(string orderBy)
        {
            Ordering = orderBy;
            return this;
        }

        public IQuery<T> Top(int count)
        {
            Count = count;
            return this;
        }

        public T Execute()
        {
            return client.ExecuteAsync(this).GetAwaiter().GetResult();
        }

        void IQuery.Execute()
        {
            Execute();
        }

        public Task<T> ExecuteAsync(CancellationToken token = default(CancellationToken))
        {
            return client.ExecuteAsync(this, token);
        }

        Task IQuery.ExecuteAsync(CancellationToken token)
        {
            return ExecuteAsync(token);
        }

        void IRunnable.Run()
        {
            Run();
        }

        internal T Run()
        {
            var result = run(this);
            if (selected.Count == 0 || result == null)
            {
                return result;
            }

            var answer = (T)Activator.CreateInstance(result.GetType());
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
