/*
 * Supplies client and screen details for analytics. It builds a browser-style user agent once from
 * the OS version and keeps an anonymous client id in the settings store. It also reports the
 * primary screen's colour depth and resolution, the UI language and an optional viewport size. The
 * string properties format the matching numeric ones, and the viewport string stays null until
 * SetViewPortResolution runs.
 */
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using System;
using System.Globalization;
using System.Windows.Forms;

namespace MeldaRix.Client.Windows.Ui.Services.Analytics
{
    public class DesktopPlatformInfoProvider : IDesktopPlatformInfoProvider
    {
        /// <summary>
        /// Settings key under which the generated client id is kept between runs.
        /// </summary>
        private const string Key_AnonymousClientId = "GoogleAnaltyics.AnonymousClientId";
        private readonly ISettingsProvider settingsProvider;
        private readonly string userAgent;
        private string anonymousClientId;

        public DesktopPlatformInfoProvider(ISettingsProvider settingsProvider, IVersionHelper versionHelper)
        {
            this.settingsProvider = settingsProvider;
            // Built once here, so a later OS version change is not seen by this instance.
            this.userAgent = $"Mozilla/5.0 (compatible; MSIE 10.0; Windows NT {versionHelper.GetOSVersion()}; Trident/6.0)";
        }

        public string UserAgent => this.userAgent;

        public string AnonymousClientId
        {
            get
            {
                // The first read loads the id from settings. A missing or null stored value
                // produces a new GUID, which is saved at once so later runs reuse it. Later reads
                // return the cached field. The setter replaces only the cached value and never
                // writes to settings.
                if (this.anonymousClientId is null)
                {
                    if (this.settingsProvider.TryGetValue(Key_AnonymousClientId, out this.anonymousClientId) == false || this.anonymousClientId is null)
                    {
                        this.anonymousClientId = Guid.NewGuid().ToString();
                        this.settingsProvider[Key_AnonymousClientId] = this.anonymousClientId;
                        this.settingsProvider.Save();
                    }
                }

                return this.anonymousClientId;
            }
            set { this.anonymousClientId = value; }
        }

        public int ScreenColorDepthBits => Screen.PrimaryScreen.BitsPerPixel;

        /// <summary>
        /// For example, 32 bits per pixel gives "32-bits".
        /// </summary>
        public string ScreenColorDepthString => $"{this.ScreenColorDepthBits}-bits";

        public (int width, int height) ScreenResolution => (Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height);

        public string ScreenResolutionString
        {
            get
            {
                var (width, height) = this.ScreenResolution;
                return $"{width}x{height}";
            }
        }

        public string UserLanguage => CultureInfo.CurrentUICulture.Name;

        public (int width, int height)? ViewPortResolution { get; private set; }

        public string ViewPortResolutionString
        {
            get
            {
                var viewportResolution = this.ViewPortResolution;
                // For example, after SetViewPortResolution(1280, 720) this returns "1280x720".
                return viewportResolution.HasValue ? $"{viewportResolution.Value.width}x{viewportResolution.Value.height}" : null;
            }
        }

        public void SetViewPortResolution(int width, int height)
        {
            this.ViewPortResolution = (width, height);
        }
    }
}
