/*
 * Shows a connector authentication error message with retry and cancel buttons. Both buttons close
 * the window, and retry then runs RetryCommand with the parameters given at construction.
 */
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Cbfs.ConnectorAuth;
using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Windows;

public partial class ConnectorAuthErrorWindow : BaseWindow
{
    /// <summary>
    /// Set by the code that opens the window; when it is unset, retry only closes the window.
    /// </summary>
    public static readonly DependencyProperty RetryCommandProperty =
        DependencyProperty.Register(nameof(RetryCommand), typeof(RelayCommand<ConnectorAuthParams>), typeof(ConnectorAuthErrorWindow));

    private readonly ConnectorAuthParams connectorAuthParams;

    public ConnectorAuthErrorWindow(ConnectorAuthParams connectorAuthParams, string message)
    {
        InitializeComponent();
        this.connectorAuthParams = connectorAuthParams;
        MessageTextBlock.Text = message;
    }

    protected override Grid BaseLayoutRoot => LayoutRoot;

    protected override AnalyticsPage Page => AnalyticsPage.None;

    public RelayCommand<ConnectorAuthParams> RetryCommand
    {
        get { return (RelayCommand<ConnectorAuthParams>)GetValue(RetryCommandProperty); }
        set { SetValue(RetryCommandProperty, value); }
    }

    private void RetryButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The window is closed before the command runs with the stored parameters.
        Close();
        RetryCommand?.Execute(connectorAuthParams);
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
