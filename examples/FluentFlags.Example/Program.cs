/*
 * Runs three kinds of feature flag and prints what each one returns: an on/off switch kept in a
 * FlagRegistry and run for a named user, a multi-variant flag run three times, and a numeric flag.
 * Every flag passes the shared Report callback, which prints the context of each execution. The
 * colour and limit flags share one SettingsProvider, whose properties are changed between calls.
 */
using System;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;

namespace FluentFlags.Example
{
    public static class Program
    {
        /// <summary>
        /// Answers the variant and number it is told, or the flag's default number.
        /// </summary>
        private class SettingsProvider : FeatureConfigurationProvider
        {
            public string Variant { get; set; }
            public int? Number { get; set; }

            /// <summary>
            /// Uses ordinal string equality, so only the exact text "on" counts as enabled; "blue",
            /// "On" and null all give false.
            /// </summary>
            public override bool IsEnabled(string featureName, UserContext context) => Variant == "on";
            public override string GetVariant(string featureName, UserContext context) => Variant;
            /// <summary>
            /// When Number is still null, the call returns whatever default the caller passes.
            /// </summary>
            public override int GetInt(string featureName, int defaultValue, UserContext context) => Number ?? defaultValue;
        }

        private static void Report(FlagExecutionContext context)
        {
            Console.WriteLine($"    OnExecution: {context.FlagName} user={context.UserContext.Identifier} enabled={context.IsEnabled} variant={context.Variant} success={context.IsSuccess}");
        }

        public static void Main()
        {
            var upload = FeatureFlag<string>.Switch("upload").WithProvider(new AlwaysOnConfigurationProvider()).WithOnExecution(Report)
                .Off(() => "old upload").On(() => "new upload");
            var registry = new FlagRegistry();
            registry.TryAdd(upload);
            var alice = UserContext.Builder("alice").WithEmailAddress("alice@example.com").Build();
            Console.WriteLine($"on/off flag from the registry: {registry.Get<FeatureFlag<string>>("upload").Execute(alice)}");

            var settings = new SettingsProvider();
            var colour = FeatureFlag<string>.SwitchMultiple("colour").WithProvider(settings).WithOnExecution(Report)
                .AddVariant("red", () => "RED").AddVariant("blue", () => "BLUE").DefaultVariant("red");
            // Covers an added variant ("blue"), one never added ("purple") and no answer at all
            // (null), so the output shows what the flag runs in each case beside its "red"
            // default.
            foreach (var answer in new[] { "blue", "purple", null })
            {
                settings.Variant = answer;
                // Interpolating null would print nothing, so the null case is written out as the
                // text "null".
                Console.WriteLine($"variant flag, provider says {answer ?? "null"}: {colour.Execute()}");
            }

            // This is the same provider the colour flag uses, and its Variant is still null from
            // the last loop pass.
            settings.Number = 42;
            Console.WriteLine($"numeric flag (default 3), provider says 42: {FeatureFlag.Numeric("limit").WithProvider(settings).DefaultValue(3).Execute()}");
        }
    }
}
