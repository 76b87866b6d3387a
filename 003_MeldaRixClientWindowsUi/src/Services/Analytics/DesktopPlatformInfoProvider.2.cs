/*
 * Supplies the analytics library with facts about this desktop: a user agent built from the OS
 * version, an anonymous client id kept in settings, primary screen size and colour depth, the UI
 * culture name, and a viewport size that the caller sets. The user agent and client id are built
 * on first read and cached in fields. The client id is read from settings or, when absent, created
 * as a new GUID and saved, so later runs reuse it. Setting the screen resolution or the viewport
 * raises the matching change event.
 */
using System;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using GoogleAnalytics.Core;

namespace MeldaRix.Client.Windows.Ui.Services.Analytics
{
    public class DesktopPlatformInfoProvider : IPlatformInfoProvider
    {
        /// <summary>
        /// PII: one GUID per desktop
        /// </summary>
        private const string Key_AnonymousClientId = "GoogleAnaltyics.AnonymousClientId";
        private readonly ISettingsProvider settingsProvider;
        private readonly IVersionHelper versionHelper;
        /// <summary>
        /// Null means not yet loaded; the AnonymousClientId getter fills it from settings or with a
        /// new GUID.
        /// </summary>
        private string anonymousClientId;
        private string userAgent;
        private Dimensions screenResolution;

        public DesktopPlatformInfoProvider(ISettingsProvider settingsProvider, IVersionHelper versionHelper)
        {
            this.settingsProvider = settingsProvider;
            this.versionHelper = versionHelper;
            // The screen size is captured once, at construction, from the primary screen bounds;
            // after that it changes only through the ScreenResolution setter. Colour depth, by
            // contrast, is read live on every call.
            this.screenResolution = new Dimensions(
                System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width,
                System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height);
        }

        public event EventHandler ViewPortResolutionChanged;

        public event EventHandler ScreenResolutionChanged;

        public void OnTracking()
        {
            // NOP
        }

        public string GetUserAgent()
        {
            // Built on the first call only, so the version helper is asked once and every later
            // call returns the same string.
            if (this.userAgent == null)
            {
                // nt10: http://whatsmyuseragent.com/OperatingSystems/Windows-10
                this.userAgent
                    = $"Mozilla/5.0 (compatible; MSIE 10.0; Windows NT {this.versionHelper.GetOSVersion()}; Trident/6.0)";
            }

            return this.userAgent;
        }

        public string AnonymousClientId
        {
            get
            {
                if (this.anonymousClientId == null)
                {
                    // TryGetValue writes straight into the cached field, so a stored id is picked
                    // up without a second assignment.
                    if (!this.settingsProvider.TryGetValue<string>(Key_AnonymousClientId, out this.anonymousClientId))
                    {
                        this.anonymousClientId = Guid.NewGuid().ToString();
                        // The value is stored and then Save is called, so the same id comes back
                        // on the next launch instead of a new GUID.
                        this.settingsProvider[Key_AnonymousClientId] = this.anonymousClientId;
                        this.settingsProvider.Save();
                    }
                }

                return this.anonymousClientId;
            }

            set
            {
                // Only the cached field changes; nothing is written to settings. Assigning null
                // makes the next read load from settings again.
                this.anonymousClientId = value;
            }
        }

        public int? ScreenColorDepthBits
        {
            get
            {
                return System.Windows.Forms.Screen.PrimaryScreen.BitsPerPixel;
            }
        }

        public Dimensions ScreenResolution
        {
            get
            {
                return this.screenResolution;
            }

            set
            {
                // Assigning a value equal under == to the current one returns early, so
                // ScreenResolutionChanged is not raised for a non-change.
                if (value == this.screenResolution)
                {
                    return;
                }

                this.screenResolution = value;

                // The null check covers the case where nobody has subscribed.
                if (this.ScreenResolutionChanged != null)
                {
                    this.ScreenResolutionChanged(this, EventArgs.Empty);
                }
            }
        }

        public string UserLanguage
        {
            get
            {
                // Returns the culture name of the UI culture, for example "en-US".
                return System.Globalization.CultureInfo.CurrentUICulture.Name;
            }
        }

        public Dimensions ViewPortResolution { get; private set; }

        public void SetViewPortResolution(int width, int height)
        {
            // Unlike ScreenResolution there is no equality check, so setting the same width and
            // height twice raises ViewPortResolutionChanged twice.
            this.ViewPortResolution = new Dimensions(width, height);
            if (this.ViewPortResolutionChanged != null)
            {
                this.ViewPortResolutionChanged(this, EventArgs.Empty);
            }
        }
    }
}
