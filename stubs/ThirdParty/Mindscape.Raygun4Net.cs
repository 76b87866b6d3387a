// Stand-in for Raygun4Net: Mindscape.Raygun4Net (the client and the message builder). No network: the client keeps what it is sent.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Mindscape.Raygun4Net.Messages;

namespace Mindscape.Raygun4Net
{
    public class RaygunClient
    {
        /// <summary>
        /// The API key is dropped, unlike Raygun4Net's client, which uses it to authenticate what
        /// it posts.
        /// </summary>
        public RaygunClient(string apiKey)
        {
        }

        public RaygunIdentifierMessage UserInfo { get; set; }

        /// <summary>
        /// The messages sent, kept in place of the crash-report server.
        /// </summary>
        public ConcurrentQueue<RaygunMessage> Sent { get; } = new ConcurrentQueue<RaygunMessage>();

        public Task SendInBackground(RaygunMessage raygunMessage)
        {
            Sent.Enqueue(raygunMessage);
            return Task.CompletedTask;
        }
    }

    public class RaygunMessageBuilder
    {
        private readonly RaygunMessage message = new RaygunMessage();

        private RaygunMessageBuilder()
        {
        }

        public static RaygunMessageBuilder New => new RaygunMessageBuilder();

        public RaygunMessageBuilder SetClientDetails()
        {
            message.Details.Client = new RaygunClientMessage
            {
                Name = "Raygun4Net",
                Version = typeof(RaygunClient).Assembly.GetName().Version.ToString()
            };
            return this;
        }

        public RaygunMessageBuilder SetEnvironmentDetails()
        {
            message.Details.MachineName = Environment.MachineName;
            // Fills only the machine name, OS version, processor count and bitness, whereas the
            // library's builder also records more, such as memory and locale.
            message.Details.Environment = new RaygunEnvironmentMessage
            {
                OSVersion = Environment.OSVersion.VersionString,
                ProcessorCount = Environment.ProcessorCount,
                Is64Bit = Environment.Is64BitProcess
            };
            return this;
        }

        public RaygunMessageBuilder SetExceptionDetails(Exception exception)
        {
            message.Details.Error = exception == null ? null : new RaygunErrorMessage(exception);
            return this;
        }

        public RaygunMessageBuilder SetTimeStamp(DateTime? occurredOn)
        {
            message.OccurredOn = occurredOn ?? DateTime.UtcNow;
            return this;
        }

        public RaygunMessageBuilder SetUser(RaygunIdentifierMessage user)
        {
            message.Details.User = user;
            return this;
        }

        public RaygunMessageBuilder SetUserCustomData(IDictionary userCustomData)
        {
            message.Details.UserCustomData = userCustomData;
            return this;
        }

        public RaygunMessageBuilder SetVersion(string version)
        {
            message.Details.Version = version;
            return this;
        }

        public RaygunMessageBuilder SetTags(IList<string> tags)
        {
            message.Details.Tags = tags;
            return this;
        }

        public RaygunMessage Build()
        {
            return message;
        }
    }
}
