// Stand-in for Raygun4Net: Mindscape.Raygun4Net.Messages (the report a client sends).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Mindscape.Raygun4Net.Messages
{
    public class RaygunMessage
    {
        public DateTime OccurredOn { get; set; }

        public RaygunMessageDetails Details { get; set; } = new RaygunMessageDetails();
    }

    public class RaygunMessageDetails
    {
        public string MachineName { get; set; }

        public string Version { get; set; }

        public RaygunErrorMessage Error { get; set; }

        public RaygunEnvironmentMessage Environment { get; set; }

        public RaygunClientMessage Client { get; set; }

        public IList<string> Tags { get; set; }

        public IDictionary UserCustomData { get; set; }

        public RaygunIdentifierMessage User { get; set; }
    }

    public class RaygunErrorMessage
    {
        public RaygunErrorMessage()
        {
        }

        public RaygunErrorMessage(Exception exception)
        {
            ClassName = exception.GetType().FullName;
            Message = $"{exception.GetType().Name}: {exception.Message}";
            // The trace is kept as the exception's raw string, whereas Raygun4Net's own message
            // holds it parsed into an array of stack-frame lines.
            StackTrace = exception.StackTrace;
            InnerError = exception.InnerException == null ? null : new RaygunErrorMessage(exception.InnerException);
        }

        public string ClassName { get; set; }

        public string Message { get; set; }

        public string StackTrace { get; set; }

        public RaygunErrorMessage InnerError { get; set; }
    }

    public class RaygunEnvironmentMessage
    {
        public string OSVersion { get; set; }

        public int ProcessorCount { get; set; }

        public bool Is64Bit { get; set; }
    }

    public class RaygunClientMessage
    {
        public string Name { get; set; }

        public string Version { get; set; }
    }

    public class RaygunIdentifierMessage
    {
        public RaygunIdentifierMessage(string user)
        {
            Identifier = user;
        }

        public string Identifier { get; set; }

        public bool IsAnonymous { get; set; }

        public string Email { get; set; }
    }
}
