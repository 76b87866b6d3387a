/*
 * Supplies the shared lifecycle for navigable WPF pages. The constructor hooks Loaded and
 * Unloaded. Each Loaded registers messenger handlers, reports a navigation mode to OnNavigatedTo
 * and then awaits LoadAsync, and Unloaded unregisters the handlers. The first load of an instance
 * counts as New and sends one analytics view for the subclass's Page; every later load counts as
 * Back. Subclasses read the NavigationContext given at construction through the typed getters at
 * the end.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using AutoNotifier;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Cbfs.Auth;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Services.Messaging;

namespace MeldaRix.Client.Windows.Ui.Views
{
    public abstract class BasePage : Page, IAutoNotifier, INotifyPropertyChanged, IPage
    {
        protected NavigationEventArgs NavigationEventArgs;

        protected abstract AnalyticsPage Page { get; }

        protected NavigationContext NavigationContext;

        public virtual void OnNavigatedTo(System.Windows.Navigation.NavigationMode mode)
        {
        }

        public virtual void OnNavigatedFrom(System.Windows.Navigation.NavigationMode mode)
        {
        }

        public virtual void HideAllAdorners()
        {
        }

        public Type PageType => GetType();

        protected MeldaRix.Client.Core.Services.Analytics.IAnalyticsService AnalyticsService;

        /// <summary>
        /// Resolved from the service locator on every access rather than stored.
        /// </summary>
        public Cbfs.Auth.ISfWindowsMeldaRixClient MeldaRixClient =>
            ServiceLocator.Current.GetInstance<Cbfs.Auth.ISfWindowsMeldaRixClient>();

        protected BasePage(NavigationContext context)
        {
            this.NavigationContext = context;
            Loaded += BasePage_Loaded;
            Unloaded += BasePage_Unloaded;
            // Resolved once here, unlike the client and app-service properties, which query the
            // locator on each read.
            AnalyticsService = ServiceLocator.Current.GetInstance<IAnalyticsService>();
        }

        public virtual async Task RefreshAsync()
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// Unregisters this page from the messenger when the window closes, separately from the
        /// Unloaded path.
        /// </summary>
        public virtual void WindowClosing()
        {
            MeldaRix.Client.Windows.Ui.Ioc.Messenger.Unregister(this);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        
        /// <summary>
        /// Tells the first Loaded event apart from later ones, because WPF raises Loaded again each
        /// time the page re-enters the visual tree.
        /// </summary>
        private bool isLoaded;
        
        private async void BasePage_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Registration happens on every load because Unloaded unregisters on every unload, so
            // each visit to the page registers again.
            RegisterMessages();
            System.Windows.Navigation.NavigationMode mode;
            if (!isLoaded)
            {
                // The analytics task is not awaited, so sending the view never delays loading, and
                // the flag below limits it to one view per page instance.
                AnalyticsService.SendView(Page).Forget();
                mode = System.Windows.Navigation.NavigationMode.New;
                isLoaded = true;
            }
            else
            {
                mode = System.Windows.Navigation.NavigationMode.Back;
            }

            // OnNavigatedTo runs synchronously before LoadAsync starts, and LoadAsync is given no
            // cancellable token.
            OnNavigatedTo(mode);
            await LoadAsync(mode, CancellationToken.None);
        }

        private void BasePage_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            UnregisterMessages();
        }

        protected Cbfs.Auth.VelvaNoAuth.ILoginService CurrentApp =>
            ServiceLocator.Current.GetInstance<Cbfs.Auth.VelvaNoAuth.ILoginService>();

        protected Client.Services.IAppService AppService => ServiceLocator.Current.GetInstance<Client.Services.IAppService>();

        protected virtual Task LoadAsync(System.Windows.Navigation.NavigationMode mode, CancellationToken token)
        {
            return Task.CompletedTask;
        }

        protected virtual void RegisterMessages()
        {
        }
        protected virtual void UnregisterMessages()
        {
            MeldaRix.Client.Windows.Ui.Ioc.Messenger.Unregister(this);
        }

        /// <summary>
        /// Returns the parameter only when it is a T. In every other case, including a missing
        /// context or parameter, it calls the factory if one is given and otherwise returns
        /// default(T). For example, a string parameter read as int yields 0 when no factory is
        /// passed.
        /// </summary>
        protected T GetNavigationParameter<T>(Func<T> defaultValue = null)
        {
            if (NavigationContext == null || NavigationContext.NavigationParameter == null)
            {
                return defaultValue != null ? defaultValue() : default(T);
            }

            if (NavigationContext.NavigationParameter is T parameter)
            {
                return parameter;
            }

            return defaultValue != null ? defaultValue() : default(T);
        }

        /// <summary>
        /// Only a null context or a null id falls back to the factory; a non-null id is returned
        /// through the as cast, which gives null when it is not a T.
        /// </summary>
        protected T GetNavigationId<T>(Func<T> defaultValue = null) where T : class
        {
            if (NavigationContext != null && NavigationContext.NavigationId != null)
            {
                return NavigationContext.NavigationId as T;
            }

            return defaultValue != null ? defaultValue() : default(T);
        }
    }
}
