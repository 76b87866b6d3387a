// Stand-in for the Google Analytics SDK: GoogleAnalytics.Core. Hits are built in memory and queued; with no network, dispatching keeps them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace GoogleAnalytics.Core
{
    public struct Dimensions : IEquatable<Dimensions>
    {
        public Dimensions(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }

        public bool Equals(Dimensions other)
        {
            return Width == other.Width && Height == other.Height;
        }

        public override bool Equals(object obj)
        {
            return obj is Dimensions other && Equals(other);
        }

        public override int GetHashCode()
        {
            return (Width * 397) ^ Height;
        }

        public static bool operator ==(Dimensions left, Dimensions right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Dimensions left, Dimensions right)
        {
            return !left.Equals(right);
        }
    }

    public interface IPlatformInfoProvider
    {
        string AnonymousClientId { get; }

        string UserLanguage { get; }

        void OnTracking();

        string GetUserAgent();
    }

    public class GAServiceManager
    {
        private readonly ConcurrentQueue<IDictionary<string, string>> hits = new ConcurrentQueue<IDictionary<string, string>>();

        public static GAServiceManager Current { get; } = new GAServiceManager();

        internal void Queue(IDictionary<string, string> hit)
        {
            hits.Enqueue(hit);
        }

        /// <summary>
        /// The hits dispatched, kept in place of the analytics server.
        /// </summary>
        public ConcurrentQueue<IDictionary<string, string>> Dispatched { get; } = new ConcurrentQueue<IDictionary<string, string>>();

        /// <summary>
        /// Takes every queued hit off the queue and keeps it as dispatched.
        /// </summary>
        public Task Dispatch()
        {
            while (hits.TryDequeue(out var hit))
            {
                Dispatched.Enqueue(hit);
            }

            return Task.CompletedTask;
        }
    }

    public class Tracker
    {
        private readonly string propertyId;
        private readonly IPlatformInfoProvider platformInfoProvider;
        private readonly Dictionary<int, string> customDimensions = new Dictionary<int, string>();
        private bool? startSession;

        internal Tracker(string propertyId, IPlatformInfoProvider platformInfoProvider)
        {
            this.propertyId = propertyId;
            this.platformInfoProvider = platformInfoProvider;
        }

        public string AppName { get; set; }

        public string AppVersion { get; set; }

        public bool IsAnonymizeIpEnabled { get; set; }

        /// <summary>
        /// This stub stores the flag and nothing reads it, because no hit is sent over the network;
        /// in the Google Analytics SDK it picks HTTPS for sending hits.
        /// </summary>
        public bool IsUseSecure { get; set; }

        public void SetCustomDimension(int index, string value)
        {
            customDimensions[index] = value;
        }

        public void SetStartSession(bool value)
        {
            startSession = value;
        }

        public void SendView(string screenName)
        {
            Send("screenview", new Dictionary<string, string> { ["cd"] = screenName });
        }

        public void SendEvent(string category, string action, string label, long value)
        {
            Send("event", new Dictionary<string, string>
            {
                ["ec"] = category,
                ["ea"] = action,
                ["el"] = label,
                ["ev"] = value.ToString(CultureInfo.InvariantCulture)
            });
        }

        public void SendTiming(TimeSpan time, string category, string variable, string label)
        {
            Send("timing", new Dictionary<string, string>
            {
                ["utc"] = category,
                ["utv"] = variable,
                ["utl"] = label,
                ["utt"] = ((long)time.TotalMilliseconds).ToString(CultureInfo.InvariantCulture)
            });
        }

        private void Send(string hitType, Dictionary<string, string> hit)
        {
            platformInfoProvider.OnTracking();

            hit["t"] = hitType;
            hit["tid"] = propertyId;
            hit["cid"] = platformInfoProvider.AnonymousClientId;
            hit["ua"] = platformInfoProvider.GetUserAgent();
            hit["ul"] = platformInfoProvider.UserLanguage;
            hit["an"] = AppName;
            hit["av"] = AppVersion;
            if (IsAnonymizeIpEnabled)
            {
                hit["aip"] = "1";
            }

            foreach (var dimension in customDimensions)
            {
                hit["cd" + dimension.Key] = dimension.Value;
            }

            // A session start or end rides on the next hit only.
            if (startSession.HasValue)
            {
                hit["sc"] = startSession.Value ? "start" : "end";
                startSession = null;
            }

            GAServiceManager.Current.Queue(hit);
        }
    }

    public class TrackerManager
    {
        private readonly Dictionary<string, Tracker> trackers = new Dictionary<string, Tracker>();

        public TrackerManager(IPlatformInfoProvider platformInfoProvider)
        {
            PlatformTrackingInfo = platformInfoProvider;
        }

        public IPlatformInfoProvider PlatformTrackingInfo { get; }

        public bool IsDebugEnabled { get; set; }

        public Tracker DefaultTracker { get; set; }

        /// <summary>
        /// One tracker per property id; the first one made becomes the default tracker.
        /// </summary>
        public Tracker GetTracker(string propertyId)
        {
            if (!trackers.TryGetValue(propertyId, out var tracker))
            {
                tracker = new Tracker(propertyId, PlatformTrackingInfo);
                trackers[propertyId] = tracker;
                DefaultTracker = DefaultTracker ?? tracker;
            }

            return tracker;
        }

        public void CloseTracker(Tracker tracker)
        {
            foreach (var pair in trackers)
            {
                if (pair.Value == tracker)
                {
                    trackers.Remove(pair.Key);
                    break;
                }
            }

            if (DefaultTracker == tracker)
            {
                DefaultTracker = null;
            }
        }
    }
}
