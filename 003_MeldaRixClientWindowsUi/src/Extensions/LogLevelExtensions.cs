using MeldaRix.Api.Client.Logging;
using Log = Serilog.Events.LogEventLevel;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    /// <summary>
    /// Extension methods, enabling a decorator between <see cref="LogLevel"/> decorated enum and what is used by <see cref="Serilog"/> LogEventLevel.
    /// </summary>
    public static class LogLevelExtensions
    {
        /// <summary>
        /// Decorator for mapping <see cref="LogLevel"/> enum to <see cref="Serilog.Events.LogEventLevel"/>.
        /// </summary>
        /// <param name="level"></param>
        /// <returns><see cref="Serilog.Events.LogEventLevel"/> that represents the highest level allowed by the <paramref name="level"/></returns>
        public static Log ToSerilog(this LogLevel level)
        {
            // LogLevel is a set of flags. The checks run from most to least verbose, so the most
            // verbose flag present wins. Example: Fatal|Error|Warn gives Warning. Every ToLogLevel
            // result maps back to its source level. Information comes from that method's default
            // arm, Fatal|Error|Warn|Info.
            if (level.HasFlag(LogLevel.Trace))
            {
                return Log.Verbose;
            }

            if (level.HasFlag(LogLevel.Debug))
            {
                return Log.Debug;
            }

            if (level.HasFlag(LogLevel.Info))
            {
                return Log.Information;
            }

            if (level.HasFlag(LogLevel.Warn))
            {
                return Log.Warning;
            }

            if (level.HasFlag(LogLevel.Error))
            {
                return Log.Error;
            }

            if (level.HasFlag(LogLevel.Fatal))
            {
                return Log.Fatal;
            }

            // No known flag is set, so fall back to Information.
            return Log.Information;
        }

        /// <summary>
        /// Decorator for mapping <see cref="Serilog.Events.LogEventLevel"/> enum to <see cref="LogLevel"/>.
        /// </summary>
        /// <param name="eventLevel"></param>
        /// <returns><see cref="LogLevel"/> that represents the highest level allowed by the <paramref name="eventLevel"/></returns>
        public static LogLevel ToLogLevel(this Log eventLevel) =>
            eventLevel switch
            {
                Log.Verbose => LogLevel.Fatal |
                               LogLevel.Error |
                               LogLevel.Warn |
                               LogLevel.Info |
                               LogLevel.Debug |
                               LogLevel.Trace,
                Log.Debug => LogLevel.Fatal |
                             LogLevel.Error |
                             LogLevel.Warn |
                             LogLevel.Info |
                             LogLevel.Debug,
                Log.Warning => LogLevel.Fatal |
                               LogLevel.Error |
                               LogLevel.Warn,
                Log.Error => LogLevel.Fatal |
                             LogLevel.Error,
                Log.Fatal => LogLevel.Fatal,
                _ => LogLevel.Fatal |
                     LogLevel.Error |
                     LogLevel.Warn |
                     LogLevel.Info
            };
    }
}
