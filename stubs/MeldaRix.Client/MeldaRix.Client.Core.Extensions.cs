// Stand-in for the product's client core library: helpers and extensions (MeldaRix.Client.Core.Extensions).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MeldaRix.Client.Core.Services;

namespace MeldaRix.Client.Core.Extensions
{
    public static class Constraint
    {
        public static T NotNull<T>(this T value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }

            return value;
        }
    }

    public static class LinqExtensions
    {
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }
    }

    public static class CollectionExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }

        public static void RemoveRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items.ToList())
            {
                collection.Remove(item);
            }
        }

        public static bool IsEmpty<T>(this IEnumerable<T> source)
        {
            return !source.Any();
        }

        public static void RemoveAll<T>(this ICollection<T> collection, Func<T, bool> predicate)
        {
            foreach (var item in collection.Where(predicate).ToList())
            {
                collection.Remove(item);
            }
        }

        /// <summary>
        /// Makes the list hold the items of the source, in its order, keeping the entries it
        /// already holds. A null source empties it.
        /// </summary>
        public static void SyncWith<T>(this IList<T> target, IEnumerable<T> source)
        {
            SyncWith(target, source, EqualityComparer<T>.Default.Equals);
        }

        public static void SyncWith<T>(this IList<T> target, IEnumerable<T> source, Func<T, T, bool> equals)
        {
            var items = source?.ToList() ?? new List<T>();

            for (var i = target.Count - 1; i >= 0; i--)
            {
                var current = target[i];
                if (!items.Any(s => equals(current, s)))
                {
                    target.RemoveAt(i);
                }
            }

            for (var i = 0; i < items.Count; i++)
            {
                if (i < target.Count && equals(target[i], items[i]))
                {
                    continue;
                }

                for (var j = i + 1; j < target.Count; j++)
                {
                    if (equals(target[j], items[i]))
                    {
                        target.RemoveAt(j);
                        break;
                    }
                }

                target.Insert(i, items[i]);
            }
        }
    }

    public static class TaskExtensions
    {
        /// <summary>
        /// Lets a task run on without being awaited; a failure is reported when a reporting
        /// service is given and observed either way.
        /// </summary>
        public static void Forget(this Task task)
        {
            task.Forget(null);
        }

        public static void Forget(this Task task, IReportingService reportingService)
        {
            task?.ContinueWith(
                t =>
                {
                    var exception = t.Exception?.InnerExceptions.Count == 1 ? t.Exception.InnerException : t.Exception;
                    reportingService?.HandledException(exception);
                },
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Completes when the task does; its failure is not passed on.
        /// </summary>
        public static Task ContinueAsync(this Task task)
        {
            return task.ContinueWith(_ => { }, TaskScheduler.Default);
        }

        /// <summary>
        /// Gives the task itself when it ends within the timeout, otherwise a cancelled task.
        /// </summary>
        public static async Task<Task<T>> WaitUntil<T>(this Task<T> task, TimeSpan timeout)
        {
            var finished = await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false);
            if (finished == task)
            {
                return task;
            }

            var cancelled = new TaskCompletionSource<T>();
            cancelled.SetCanceled();
            return cancelled.Task;
        }
    }

    public static class ExceptionExtensions
    {
        private static readonly WebExceptionStatus[] ConnectionStatuses =
        {
            WebExceptionStatus.ConnectFailure,
            WebExceptionStatus.NameResolutionFailure,
            WebExceptionStatus.ProxyNameResolutionFailure,
            WebExceptionStatus.Timeout,
            WebExceptionStatus.ConnectionClosed,
            WebExceptionStatus.ReceiveFailure,
            WebExceptionStatus.SendFailure,
            WebExceptionStatus.KeepAliveFailure,
            WebExceptionStatus.PipelineFailure
        };

        /// <summary>
        /// True when the exception, or one it wraps, says the network could not be reached.
        /// </summary>
        public static bool IsConnectionError(this Exception exception)
        {
            return Flatten(exception).Any(e =>
                e is HttpRequestException ||
                e is SocketException ||
                e is TimeoutException ||
                (e is WebException webException && ConnectionStatuses.Contains(webException.Status)));
        }

        /// <summary>
        /// Cancellations and connection failures are expected and not reported.
        /// </summary>
        public static bool IsIgnorableException(this Exception exception)
        {
            return Flatten(exception).Any(e => e is OperationCanceledException) || exception.IsConnectionError();
        }

        internal static IEnumerable<Exception> Flatten(Exception exception)
        {
            var pending = new Stack<Exception>();
            if (exception != null)
            {
                pending.Push(exception);
            }

            while (pending.Count > 0)
            {
                var current = pending.Pop();
                yield return current;

                if (current is AggregateException aggregate)
                {
                    foreach (var inner in aggregate.InnerExceptions)
                    {
                        pending.Push(inner);
                    }
                }
                else if (current.InnerException != null)
                {
                    pending.Push(current.InnerException);
                }
            }
        }
    }

    /// <summary>
    /// A text box that turns what is typed into tokens: ValidateText parses the text,
    /// CanAddToken decides on each token. Enter, or leaving the box, adds the tokens to
    /// TokenItemsSource and clears the text. DataRequested, the caller's lookup of suggestions, is
    /// asked as text is typed and what it finds is listed under the box; choosing one adds it when
    /// CanAddToken allows.
    /// </summary>
    public class AutoCompleteTextBox : TextBox
    {
        private readonly List<object> pendingTokens = new List<object>();
        private readonly ListBox suggestionList = new ListBox { DisplayMemberPath = "Email" };
        private readonly Popup suggestionPopup;

        public AutoCompleteTextBox()
        {
            suggestionList.SelectionChanged += SuggestionList_SelectionChanged;
            suggestionPopup = new Popup { Child = suggestionList, PlacementTarget = this, Placement = PlacementMode.Bottom, StaysOpen = false };
        }

        /// <summary>
        /// The list the tokens are added to, e.g. the recipients of a share.
        /// </summary>
        public IList TokenItemsSource { get; set; }

        public Func<string, object> ValidateText { get; set; }

        public Func<string, Task<object>> DataRequested { get; set; }

        public event Func<object, bool> CanAddToken;

        public bool HasErrors { get; private set; }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            var text = Text ?? string.Empty;
            var parsed = string.IsNullOrWhiteSpace(text) ? null : ValidateText?.Invoke(text);
            var tokens = parsed is IEnumerable enumerable && !(parsed is string) ? enumerable.Cast<object>().ToList() : new List<object>();
            if (parsed != null && !(parsed is IEnumerable))
            {
                tokens.Add(parsed);
            }

            pendingTokens.Clear();
            pendingTokens.AddRange(tokens.Where(t => CanAddToken == null || CanAddToken(t)));

            HasErrors = !string.IsNullOrWhiteSpace(text) && tokens.Count == 0;
            ShowSuggestionsAsync(text).Forget();

            base.OnTextChanged(e);
        }

        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                AddTokens();
                e.Handled = true;
            }

            base.OnKeyDown(e);
        }

        protected override void OnLostKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            AddTokens();
            base.OnLostKeyboardFocus(e);
        }

        private void AddTokens()
        {
            if (TokenItemsSource == null || pendingTokens.Count == 0)
            {
                return;
            }

            foreach (var token in pendingTokens.ToList())
            {
                TokenItemsSource.Add(token);
            }

            Text = string.Empty;
        }

        /// <summary>
        /// Lists what DataRequested finds for the text, unless more has been typed meanwhile.
        /// </summary>
        private async Task ShowSuggestionsAsync(string text)
        {
            var suggestions = string.IsNullOrWhiteSpace(text) || DataRequested == null ? null : await DataRequested(text);
            if (text != (Text ?? string.Empty))
            {
                return;
            }

            suggestionList.ItemsSource = (suggestions as IEnumerable)?.Cast<object>().ToList();
            suggestionPopup.IsOpen = suggestionList.Items.Count > 0;
        }

        private void SuggestionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var suggestion = suggestionList.SelectedItem;
            if (suggestion == null)
            {
                return;
            }

            // Cleared, so choosing the same suggestion again is asked about again.
            suggestionList.SelectedItem = null;
            if (TokenItemsSource == null || (CanAddToken != null && !CanAddToken(suggestion)))
            {
                return;
            }

            TokenItemsSource.Add(suggestion);
            Text = string.Empty;
        }
    }
}
