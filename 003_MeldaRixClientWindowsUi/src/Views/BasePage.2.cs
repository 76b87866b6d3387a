using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Auth;
using AutoNotifier;
using System.Diagnostics.CodeAnalysis;

namespace MeldaRix.Client.Windows.Ui.Views
{
    /// <summary>
    /// A base class for all pages in the app
    /// which describes some common behaviors.
    /// </summary>
    /// <seealso cref="Page" />
    /// <seealso cref="IAutoNotifier" />
    /// <seealso cref="INotifyPropertyChanged" />
    /// <seealso cref="MeldaRix.Client.Windows.Ui.Views.IPage" />
    public abstract class BasePage : Page, IAutoNotifier, INotifyPropertyChanged, IPage
    {
        /// <summary>
        /// The navigation event arguments if page navigated via OnOnNavigatedTo
        /// </summary>
        protected NavigationEventArgs NavigationEventArgs;

        /// <summary>
        /// The navigation context from when the page was navigated to
        /// </summary>
        protected NavigationContext NavigationContext;

        /// <summary>
        /// The analytics service
        /// </summary>
        protected IAnalyticsService AnalyticsService;

        /// <summary>
        /// Indicates that the page has been loaded at least once
        /// </summary>
        private bool isLoaded;

        /// <summary>
        /// The name of the analytics page that will be sent to analytics
        /// </summary>
        protected abstract AnalyticsPage Page { get; }

        /// <summary>
        /// Hook that fires whenever the page is navigated to.
        /// </summary>
        /// <param name="mode">The mode.</param>
        public virtual void OnNavigatedTo(NavigationMode mode)
        {
        }

        /// <summary>
        /// Hook that fires whenever the page is navigated from.
        /// </summary>
        public virtual void OnNavigatedFrom(NavigationMode mode)
        {
        }

        /// <summary>
        /// Hook that fires when page is closed so particular open adorners can be removed.
        /// </summary>
        public virtual void HideAllAdorners()
        {
        }

        /// <summary>
        /// Gets the MeldaRix client.
        /// </summary>
        public ISfWindowsMeldaRixClient MeldaRixClient
        {
            // Resolved on every access rather than cached, so the instance registered at that
            // moment is returned.
            get
            {
                return ServiceLocator.Current.GetInstance<ISfWindowsMeldaRixClient>();
            }
        }

        /// <summary>
        /// Refreshes the page.
        /// </summary>
        /// <returns>A <see cref="Task" /></returns>
        public virtual Task RefreshAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// A signal communicating that the window is closing.
        /// </summary>
        public virtual void WindowClosing()
        {
            // Drops every messenger registration held by this page when its window closes.
            Ioc.Messenger.Unregister(this);
        }

        /// <summary>Occurs when a property value changes.</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Announces to anyone subscribed that some properties changed.
        /// </summary>
        /// <param name="name">The name of the property that changed.</param>
        public void OnPropertyChanged(string name = null)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Get the type of the page for the MVVM FrameManager.
        /// </summary>
        public Type PageType
        {
            get
            {
                return this.GetType();
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BasePage"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        protected BasePage(NavigationContext context)
        {
            // context may be null. GetNavigationParameter and GetNavigationId then return their
            // fallback.
            this.NavigationContext = context;
            this.Loaded += this.BasePage_Loaded;
            this.Unloaded += this.BasePage_Unloaded;

            // Resolved in the constructor, so the analytics service must be registered before any
            // page is created.
            AnalyticsService = ServiceLocator.Current.GetInstance<IAnalyticsService>();
        }

        /// <summary>
        /// Handles the Loaded event of the BasePage control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        async private void BasePage_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded fires each time the page enters the visual tree. Messages are therefore
            // registered on every load and unregistered on every unload, keeping the two paired.
            this.RegisterMessages();

            var mode = NavigationMode.New;

            // Only the first load sends a view and passes New. Later loads pass Refresh and send
            // nothing.
            if (!this.isLoaded)
            {
                // only register with GA when page has been loaded for the first time.
                this.AnalyticsService.SendView(Page);
                this.isLoaded = true;
            }
            else
            {
                mode = NavigationMode.Refresh;
            }

            this.OnNavigatedTo(mode);

            // Because this handler is async void, an exception from LoadAsync surfaces on the
            // dispatcher and is not returned to anyone.
            await this.LoadAsync(mode);
        }

        /// <summary>
        /// Handles the Unloaded event of the BasePage control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void BasePage_Unloaded(object sender, RoutedEventArgs e)
        {
            this.UnregisterMessages();
        }

        /// <summary>
        /// Resolved on each access, as is AppService below.
        /// </summary>
        protected ILoginService CurrentApp => ServiceLocator.Current.GetInstance<ILoginService>();

        protected IAppService AppService => ServiceLocator.Current.GetInstance<IAppService>();

        /// <summary>
        /// Called when the page is loaded for the first time.
        /// </summary>
        /// <param name="mode">The mode in which the page was navigated to</param>
        /// <param name="token">The cancellation token that gets signalled when navigating away from this page.</param>
        /// <returns>A <see cref="Task" />.</returns>
        protected virtual Task LoadAsync(NavigationMode mode, CancellationToken token = default(CancellationToken))
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Registers for messages that are sent to this page. This method registers messages when the page is initially loaded or navigated to again.
        /// </summary>
        protected virtual void RegisterMessages()
        {
        }

        /// <summary>
        /// Unregisters from messages. This method unregisters from messages when the page is unloaded or navigated away from.
        /// </summary>
        protected virtual void UnregisterMessages()
        {
            // Unregister(this) removes all registrations for this recipient, including any made
            // outside RegisterMessages.
            Ioc.Messenger.Unregister(this);
        }

        /// <summary>
        /// Gets the cast navigation parameter.
        /// </summary>
        /// <typeparam name="T">The type of navigation parameter to retrieve.</typeparam>
        /// <param name="defaultValue">The value that gets returned when navigation parameter cannot be cast to generic type.</param>
        protected T GetNavigationParameter<T>(Func<T> defaultValue = null)
        {
            // With no context or no parameter, defaultValue() is returned, or default(T) when no
            // factory is given. The factory runs only when needed.
            if (this.NavigationContext == null || this.NavigationContext.NavigationParameter == null)
            {
                return defaultValue != null ? defaultValue() : default(T);
            }

            // A parameter of another type is treated like a missing one rather than throwing.
            return this.NavigationContext.NavigationParameter is T ? (T)this.NavigationContext.NavigationParameter : (defaultValue != null ? defaultValue() : default(T));
        }

        /// <summary>
        /// Gets the cast navigation object.
        /// </summary>
        /// <typeparam name="T">The type of navigation object to retrieve.</typeparam>
        /// <param name="defaultValue">The value that gets returned when navigation object cannot be cast to generic type.</param>
        protected T GetNavigationId<T>(Func<T> defaultValue = null) where T : class
        {
            // A non-null id of the wrong type yields null here, not the fallback.
            if (this.NavigationContext != null && this.NavigationContext.NavigationId != null)
            {
                return this.NavigationContext.NavigationId as T;
            }

            return defaultValue != null ? defaultValue() : default(T);
        }
    }
}
