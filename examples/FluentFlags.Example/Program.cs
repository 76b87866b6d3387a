using System;
using System.Threading.Tasks;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.Builders.ExperimentBuilder;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.Experiments;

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

            public override bool IsEnabled(string featureName, UserContext context) => Variant == "on";
            public override string GetVariant(string featureName, UserContext context) => Variant;
            public override int GetInt(string featureName, int defaultValue, UserContext context) => Number ?? defaultValue;
        }

        /// <summary>
        /// Runs the config's control side and says which state asked for it.
        /// </summary>
        private class ControlExperiments : IExperimentProvider, IExperimentResultPublisher
        {
            private T Pick<T>(string name, ExperimentConfig<T> config) where T : class
            {
                Console.WriteLine($"    experiment provider asked: {name} in state {config.State}");
                return config.Control;
            }

            public Action GetExperimentAction(string experimentName, FeatureExperimentBuilder builder, ExperimentConfig<Action> config) => Pick(experimentName, config);
            public Func<TResult> GetExperimentAction<TResult>(string experimentName, FeatureExperimentBuilder<TResult> builder, ExperimentConfig<Func<TResult>> config) => Pick(experimentName, config);
            public Func<TRequest, TResult> GetExperimentAction<TRequest, TResult>(string experimentName, FeatureExperimentBuilder<TRequest, TResult> builder, ExperimentConfig<Func<TRequest, TResult>> config) => Pick(experimentName, config);
            public Func<Task> GetExperimentActionAsync(string experimentName, AsyncFeatureExperimentBuilder builder, ExperimentConfig<Func<Task>> config) => Pick(experimentName, config);
            public Func<Task<TResult>> GetExperimentActionAsync<TResult>(string experimentName, AsyncFeatureExperimentBuilder<TResult> builder, ExperimentConfig<Func<Task<TResult>>> config) => Pick(experimentName, config);
            public Func<TRequest, Task<TResult>> GetExperimentActionAsync<TRequest, TResult>(string experimentName, AsyncFeatureExperimentBuilder<TRequest, TResult> builder, ExperimentConfig<Func<TRequest, Task<TResult>>> config) => Pick(experimentName, config);
            public Task PublishAsync<TResult, TClean>(ExperimentResult<TResult, TClean> result) => Task.CompletedTask;
        }

        private static void Report(FlagExecutionContext context)
        {
            var outcome = context.IsSuccess ? "ok" : "failed: " + context.Exception.Message;
            Console.WriteLine($"    OnExecution: {context.FlagName} user={context.UserContext.Identifier} enabled={context.IsEnabled} variant={context.Variant} number={context.NumericVariant} {outcome}");
        }

        public static async Task Main()
        {
            var on = new AlwaysOnConfigurationProvider();
            var off = new AlwaysOffConfigurationProvider();

            Console.WriteLine("On/off flags:");
            FeatureFlag.Switch("no-result").WithProvider(on).On(() => Console.WriteLine("  on, no result: on action ran")).Execute();
            FeatureFlag.Switch("no-result").WithProvider(off).On(() => Console.WriteLine("  never printed")).Execute();
            Console.WriteLine("  off, no off action: nothing ran");
            FeatureFlag.Switch("no-result").WithProvider(off).Off(() => Console.WriteLine("  off: off action ran")).On(() => { }).Execute();
            Console.WriteLine($"  with result, on: {FeatureFlag<string>.Switch("result").WithProvider(on).Off(() => "old").On(() => "new").Execute()}");
            Console.WriteLine($"  with result, off and no off action: {FeatureFlag<int>.Switch("result").WithProvider(off).On(() => 1).Execute()} (default)");
            Console.WriteLine($"  with request 5 and result, on: {FeatureFlag<int, int>.Switch("request").WithProvider(on).Off(x => x - 1).On(x => x + 1).Execute(5)}");
            Console.WriteLine($"  with request 5 and result, off: {FeatureFlag<int, int>.Switch("request").WithProvider(off).Off(x => x - 1).On(x => x + 1).Execute(5)}");

            Console.WriteLine("Async on/off flags:");
            await FeatureFlag.Switch("async").WithProvider(on).OnAsync(async () => Console.WriteLine("  async on action ran")).ExecuteAsync();
            await FeatureFlag.Switch("async").WithProvider(off).OffAsync(async () => Console.WriteLine("  async off action ran")).OnAsync(async () => { }).ExecuteAsync();
            Console.WriteLine($"  async with result, on: {await FeatureFlag<string>.Switch("async").WithProvider(on).OnAsync(() => Task.FromResult("new")).ExecuteAsync()}");
            Console.WriteLine($"  async with request 5, off: {await FeatureFlag<int, int>.Switch("async").WithProvider(off).OffAsync(x => Task.FromResult(x - 1)).OnAsync(x => Task.FromResult(x + 1)).ExecuteAsync(5)}");

            Console.WriteLine("String-variant flags (default red):");
            var settings = new SettingsProvider();
            var colour = FeatureFlag<string>.SwitchMultiple("colour").WithProvider(settings).WithOnExecution(Report)
                .AddVariant("red", () => "RED").AddVariant("blue", () => "BLUE").DefaultVariant("red");
            foreach (var answer in new[] { "blue", "purple", null })
            {
                settings.Variant = answer;
                Console.WriteLine($"  provider says {answer ?? "null"}: {colour.Execute()}");
            }

            Console.WriteLine("Numeric flags (default 3):");
            settings.Number = null;
            Console.WriteLine($"  provider keeps the default: {FeatureFlag.Numeric("limit").WithProvider(settings).WithOnExecution(Report).DefaultValue(3).Execute()}");
            settings.Number = 42;
            Console.WriteLine($"  provider says 42, as string: \"{FeatureFlag<string>.Numeric("limit").WithProvider(settings).DefaultValue(3).Execute()}\"");

            Console.WriteLine("Experiment flags (control \"control\", candidate \"candidate\"):");
            var experiments = new ControlExperiments();
            var experiment = FeatureFlag<string>.SwitchExperiment("search").WithProvider(settings)
                .WithExperimentProvider(experiments).WithResultPublisher(experiments).WithOnExecution(Report)
                .UseControl(() => "control").TryCandidate(() => "candidate").Build();
            foreach (var state in new[] { null, "running", "confirming", "successful" })
            {
                settings.Variant = state;
                Console.WriteLine($"  state {state ?? "null (default off)"}: {experiment.Execute()}");
            }

            var asyncExperiment = FeatureFlag<int, int>.SwitchExperimentAsync("search-async").WithProvider(new SettingsProvider())
                .WithExperimentProvider(experiments).WithResultPublisher(experiments).WithDefaultState(ExperimentState.Confirming)
                .UseControl(x => Task.FromResult(x)).TryCandidate(x => Task.FromResult(x * 10)).Build();
            Console.WriteLine($"  async, default state confirming, request 2: {await asyncExperiment.ExecuteAsync(2)}");

            Console.WriteLine("Flag registry:");
            var registry = new FlagRegistry();
            var upload = FeatureFlag<int>.Switch("upload").WithProvider(on).On(() => 1);
            Console.WriteLine($"  TryAdd upload: {registry.TryAdd(upload)}, again: {registry.TryAdd(upload)}");
            Console.WriteLine($"  TryAdd under key \"upload-copy\": {registry.TryAdd("upload-copy", upload)}");
            Console.WriteLine($"  GetOrAdd \"upload\" keeps the first: {registry.GetOrAdd("upload", () => FeatureFlag<int>.Switch("other").WithProvider(on).On(() => 2)).Execute()}");
            Console.WriteLine($"  Get<FeatureFlag<int>>(\"upload-copy\").Execute(): {registry.Get<FeatureFlag<int>>("upload-copy").Execute()}");

            Console.WriteLine("Providers:");
            var user = UserContext.Default();
            Console.WriteLine($"  AlwaysOn: {on.IsEnabled("any", user)}, AlwaysOff: {off.IsEnabled("any", user)}");
            var alternating = new AlternatingFlagProvider(new[] { "a", "b" });
            Console.WriteLine($"  Alternating IsEnabled: {alternating.IsEnabled("any", user)}, {alternating.IsEnabled("any", user)}, {alternating.IsEnabled("any", user)}");
            Console.WriteLine($"  Alternating GetVariant: {alternating.GetVariant("any", user)}, {alternating.GetVariant("any", user)}, {alternating.GetVariant("any", user)}");

            Console.WriteLine("UserContext and FlagExecutionContext:");
            var alice = UserContext.Builder("alice").WithEmailAddress("alice@example.com").WithTenantId("t1").WithCustom("plan", "pro").Build();
            Console.WriteLine($"  user {alice.Identifier} <{alice.EmailAddress}> tenant {alice.TenantId}, plan {alice.Values["plan"]}; default user {user.Identifier} anonymous={user.Anonymous}");
            FeatureFlag.Switch("greeting").WithProvider(on).WithOnExecution(Report).On(() => Console.WriteLine("  hello alice")).Execute(alice);
            try
            {
                FeatureFlag.Switch("broken").WithProvider(off).WithOnExecution(Report).Off(() => throw new InvalidOperationException("boom")).On(() => { }).Execute();
            }
            catch (InvalidOperationException ex)
            {
                Console.WriteLine($"  the caller still sees: {ex.Message}");
            }
        }
    }
}
