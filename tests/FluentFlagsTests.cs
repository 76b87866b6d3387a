/*
 * Exercises the feature flag library through its fluent builders: on/off switches, multi-variant
 * switches, numeric flags and experiment flags, each in synchronous, async and request-taking
 * forms. A configuration provider picks the branch for each flag. It is either one of the shared
 * always-on and always-off providers, an alternating provider, or FixedProvider, whose answers a
 * test changes between runs of the same flag. Experiment flags also take ControlExperiments as
 * experiment provider and result publisher, which records each state that reaches it.
 * WithOnExecution collects FlagExecutionContext objects so tests can check what each run reported.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.Builders.ExperimentBuilder;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.Experiments;
using Xunit;

namespace BackEnd.Tests
{
    public class FluentFlagsTests
    {
        /// <summary>
        /// Shared by every test. They answer only on/off questions: the provider test expects a
        /// numeric flag on On and a variant flag on Off to throw NotSupportedException.
        /// </summary>
        private static readonly FeatureConfigurationProvider On = new AlwaysOnConfigurationProvider();
        private static readonly FeatureConfigurationProvider Off = new AlwaysOffConfigurationProvider();

        /// <summary>
        /// Answers the variant and number it is told, or the flag's default number.
        /// </summary>
        private class FixedProvider : FeatureConfigurationProvider
        {
            /// <summary>
            /// Null until a test sets it. Variant flags then run their default variant, and
            /// experiment flags report off or use their configured default state. Tests reassign it
            /// between runs of one flag.
            /// </summary>
            public string Variant { get; set; }
            public int? Number { get; set; }

            /// <summary>
            /// Throws, so a test passes only if the flags built on this provider never ask it for
            /// on/off; the variant, numeric and experiment flags here ask only for a variant or a
            /// number.
            /// </summary>
            public override bool IsEnabled(string featureName, UserContext context) => throw new NotSupportedException();
            public override string GetVariant(string featureName, UserContext context) => Variant;
            /// <summary>
            /// With Number unset the flag's own default comes back, e.g. DefaultValue(3) yields 3;
            /// with Number 42 the answer is 42.
            /// </summary>
            public override int GetInt(string featureName, int defaultValue, UserContext context) => Number ?? defaultValue;
        }

        /// <summary>
        /// Notes each state it is asked about and runs the config's control side.
        /// </summary>
        private class ControlExperiments : IExperimentProvider, IExperimentResultPublisher
        {
            /// <summary>
            /// Experiment states in the order the flag passed them to this provider. States that
            /// never reach it are absent: off, successful and an unrecognised spelling, in the
            /// experiment test.
            /// </summary>
            public readonly List<string> States = new List<string>();

            private T Pick<T>(ExperimentConfig<T> config) where T : class
            {
                // Hands back the config's Control delegate, so what runs is whatever the flag
                // placed in Control for that state; for confirming, the tests still expect the
                // candidate's result.
                States.Add(config.State);
                return config.Control;
            }

            /// <summary>
            /// Every shape goes through Pick, so each experiment shape records its state the same
            /// way.
            /// </summary>
            public Action GetExperimentAction(string experimentName, FeatureExperimentBuilder builder, ExperimentConfig<Action> config) => Pick(config);
            public Func<TResult> GetExperimentAction<TResult>(string experimentName, FeatureExperimentBuilder<TResult> builder, ExperimentConfig<Func<TResult>> config) => Pick(config);
            public Func<TRequest, TResult> GetExperimentAction<TRequest, TResult>(string experimentName, FeatureExperimentBuilder<TRequest, TResult> builder, ExperimentConfig<Func<TRequest, TResult>> config) => Pick(config);
            public Func<Task> GetExperimentActionAsync(string experimentName, AsyncFeatureExperimentBuilder builder, ExperimentConfig<Func<Task>> config) => Pick(config);
            public Func<Task<TResult>> GetExperimentActionAsync<TResult>(string experimentName, AsyncFeatureExperimentBuilder<TResult> builder, ExperimentConfig<Func<Task<TResult>>> config) => Pick(config);
            public Func<TRequest, Task<TResult>> GetExperimentActionAsync<TRequest, TResult>(string experimentName, AsyncFeatureExperimentBuilder<TRequest, TResult> builder, ExperimentConfig<Func<TRequest, Task<TResult>>> config) => Pick(config);
            /// <summary>
            /// Publishing does nothing, so no result is kept.
            /// </summary>
            public Task PublishAsync<TResult, TClean>(ExperimentResult<TResult, TClean> result) => Task.CompletedTask;
        }

        [Fact]
        public void OnOffFlagsRunTheChosenBranch()
        {
            var ran = new List<string>();

            FeatureFlag.Switch("plain").WithProvider(On).On(() => ran.Add("on")).Execute();
            // Off with no Off branch runs nothing, so this line adds no entry to ran.
            FeatureFlag.Switch("plain").WithProvider(Off).On(() => ran.Add("on")).Execute();
            FeatureFlag.Switch("plain").WithProvider(Off).Off(() => ran.Add("off")).On(() => ran.Add("on")).Execute();

            Assert.Equal(new[] { "on", "off" }, ran);
            // A result flag that is off and has no Off branch returns default(int), 0.
            Assert.Equal(1, FeatureFlag<int>.Switch("result").WithProvider(On).On(() => 1).Execute());
            Assert.Equal(0, FeatureFlag<int>.Switch("result").WithProvider(Off).On(() => 1).Execute());
            Assert.Equal(-1, FeatureFlag<int>.Switch("result").WithProvider(Off).Off(() => -1).On(() => 1).Execute());
            // With request 5, the On branch gives 5 + 1 = 6 and the Off branch 5 - 1 = 4; off with
            // no Off branch gives 0.
            Assert.Equal(6, FeatureFlag<int, int>.Switch("request").WithProvider(On).Off(x => x - 1).On(x => x + 1).Execute(5));
            Assert.Equal(4, FeatureFlag<int, int>.Switch("request").WithProvider(Off).Off(x => x - 1).On(x => x + 1).Execute(5));
            Assert.Equal(0, FeatureFlag<int, int>.Switch("request").WithProvider(Off).On(x => x + 1).Execute(5));
        }

        [Fact]
        public async Task AsyncOnOffFlagsRunTheChosenBranch()
        {
            var ran = new List<string>();

            // Each ExecuteAsync is awaited before the next call, so ran fills in call order and
            // matches the synchronous test's expectations.
            await FeatureFlag.Switch("plain").WithProvider(On).OnAsync(async () => ran.Add("on")).ExecuteAsync();
            await FeatureFlag.Switch("plain").WithProvider(Off).OnAsync(async () => ran.Add("on")).ExecuteAsync();
            await FeatureFlag.Switch("plain").WithProvider(Off).OffAsync(async () => ran.Add("off")).OnAsync(async () => ran.Add("on")).ExecuteAsync();

            Assert.Equal(new[] { "on", "off" }, ran);
            Assert.Equal(1, await FeatureFlag<int>.Switch("result").WithProvider(On).OnAsync(() => Task.FromResult(1)).ExecuteAsync());
            Assert.Equal(-1, await FeatureFlag<int>.Switch("result").WithProvider(Off).OffAsync(() => Task.FromResult(-1)).OnAsync(() => Task.FromResult(1)).ExecuteAsync());
            Assert.Equal(4, await FeatureFlag<int, int>.Switch("request").WithProvider(Off).OffAsync(x => Task.FromResult(x - 1)).OnAsync(x => Task.FromResult(x + 1)).ExecuteAsync(5));
            Assert.Equal(0, await FeatureFlag<int, int>.Switch("request").WithProvider(Off).OnAsync(x => Task.FromResult(x + 1)).ExecuteAsync(5));
        }

        /// <summary>
        /// An answer of blue runs that variant, giving BLUE; a null answer falls back to
        /// DefaultVariant red, giving RED. In both cases the context reports the variant that ran,
        /// not the provider's raw answer.
        /// </summary>
        [Theory]
        [InlineData("blue", "BLUE", "blue")]
        [InlineData(null, "RED", "red")]
        public void VariantFlagFallsBackToTheDefaultVariant(string answer, string expected, string reported)
        {
            var contexts = new List<FlagExecutionContext>();
            var flag = FeatureFlag<string>.SwitchMultiple("colour")
                .WithProvider(new FixedProvider { Variant = answer })
                .WithOnExecution(contexts.Add)
                .AddVariant("red", () => "RED")
                .AddVariant("blue", () => "BLUE")
                .DefaultVariant("red");

            Assert.Equal(expected, flag.Execute());
            // contexts holds a single entry, from the single Execute call.
            Assert.Equal(reported, contexts[0].Variant);
        }

        [Fact]
        public async Task NullVariantRunsTheDefaultInEveryShape()
        {
            var provider = new FixedProvider();
            var ran = new List<string>();

            // The provider's Variant stays null, so each form runs its default: action b, request
            // a with 1 giving a1, async c, async result d, async request e with 2 giving e2.
            FeatureFlag.SwitchMultiple("v").WithProvider(provider).AddVariant("a", () => ran.Add("a")).AddVariant("b", () => ran.Add("b")).DefaultVariant("b").Execute();
            ran.Add(FeatureFlag<int, string>.SwitchMultiple("v").WithProvider(provider).AddVariant("a", x => "a" + x).DefaultVariant("a").Execute(1));
            await FeatureFlag.SwitchMultiple("v").WithProvider(provider).AddVariantAsync("c", async () => ran.Add("c")).DefaultVariant("c").ExecuteAsync();
            ran.Add(await FeatureFlag<string>.SwitchMultiple("v").WithProvider(provider).AddVariantAsync("d", () => Task.FromResult("d")).DefaultVariant("d").ExecuteAsync());
            ran.Add(await FeatureFlag<int, string>.SwitchMultiple("v").WithProvider(provider).AddVariantAsync("e", x => Task.FromResult("e" + x)).DefaultVariant("e").ExecuteAsync(2));

            Assert.Equal(new[] { "b", "a1", "c", "d", "e2" }, ran);
        }

        [Fact]
        public void NumericFlagsReturnTheProviderNumberAsTheResultType()
        {
            var contexts = new List<FlagExecutionContext>();
            var provider = new FixedProvider();

            // Number is unset, so the provider returns the flag's default 3, which is also
            // recorded as the context's NumericVariant.
            Assert.Equal(3, FeatureFlag.Numeric("n").WithProvider(provider).WithOnExecution(contexts.Add).DefaultValue(3).Execute());
            provider.Number = 42;
            // Once 42 is set, the number comes back converted to each flag's result type: the
            // string 42 and the long 42. These flags lack WithOnExecution, so contexts keeps only
            // the first run's entry.
            Assert.Equal("42", FeatureFlag<string>.Numeric("n").WithProvider(provider).DefaultValue(3).Execute());
            Assert.Equal(42L, FeatureFlag<long>.Numeric("n").WithProvider(provider).DefaultValue(3).Execute());
            Assert.Equal(3, contexts[0].NumericVariant);
        }

        [Fact]
        public void ExperimentFlagRunsTheSideEachStateChooses()
        {
            var provider = new FixedProvider();
            var experiments = new ControlExperiments();
            var contexts = new List<FlagExecutionContext>();
            // Experiment flags take their state from the provider's variant, and Build is called
            // after both the control and the candidate are set.
            var flag = FeatureFlag<string>.SwitchExperiment("exp")
                .WithProvider(provider)
                .WithExperimentProvider(experiments)
                .WithResultPublisher(experiments)
                .WithOnExecution(contexts.Add)
                .UseControl(() => "control")
                .TryCandidate(() => "candidate")
                .Build();

            var results = new List<string>();
            // Traced states: null is reported as off and runs the control without reaching
            // ControlExperiments. running and confirming both reach it, giving control and
            // candidate. successful runs the candidate without reaching it. Running with a capital
            // letter is expected to give control unrecorded. Contexts report off for null and the
            // raw string otherwise.
            foreach (var state in new[] { null, "running", "confirming", "successful", "Running" })
            {
                provider.Variant = state;
                results.Add(flag.Execute());
            }

            Assert.Equal(new[] { "control", "control", "candidate", "candidate", "control" }, results);
            Assert.Equal(new[] { "running", "confirming" }, experiments.States);
            Assert.Equal(new[] { "off", "running", "confirming", "successful", "Running" }, contexts.ConvertAll(c => c.Variant));
        }

        [Fact]
        public async Task AsyncExperimentFlagUsesTheDefaultStateWhenTheProviderIsSilent()
        {
            var provider = new FixedProvider();
            var experiments = new ControlExperiments();
            // WithDefaultState stands in for the null answer, so the first run is confirming:
            // recorded, and 2 becomes 2 * 10 = 20 through the candidate. running then gives the
            // control's 2, and successful gives 20 without being recorded.
            var flag = FeatureFlag<int, int>.SwitchExperimentAsync("exp")
                .WithProvider(provider)
                .WithExperimentProvider(experiments)
                .WithResultPublisher(experiments)
                .WithDefaultState(ExperimentState.Confirming)
                .UseControl(x => Task.FromResult(x))
                .TryCandidate(x => Task.FromResult(x * 10))
                .Build();

            Assert.Equal(20, await flag.ExecuteAsync(2));
            provider.Variant = "running";
            Assert.Equal(2, await flag.ExecuteAsync(2));
            provider.Variant = "successful";
            Assert.Equal(20, await flag.ExecuteAsync(2));
            Assert.Equal(new[] { "confirming", "running" }, experiments.States);
        }

        [Fact]
        public async Task ExperimentFlagsOfEveryShapeReportToOnExecution()
        {
            // All six shapes run in the running state, so each must add one context, in call
            // order, carrying its own flag name and that variant.
            var provider = new FixedProvider { Variant = "running" };
            var experiments = new ControlExperiments();
            var contexts = new List<FlagExecutionContext>();

            FeatureFlag.SwitchExperiment("e0").WithProvider(provider).WithExperimentProvider(experiments).WithResultPublisher(experiments)
                .WithOnExecution(contexts.Add).UseControl(() => { }).TryCandidate(() => { }).Build().Execute();
            FeatureFlag<int>.SwitchExperiment("e1").WithProvider(provider).WithExperimentProvider(experiments).WithResultPublisher(experiments)
                .WithOnExecution(contexts.Add).UseControl(() => 1).TryCandidate(() => 2).Build().Execute();
            FeatureFlag<int, int>.SwitchExperiment("e2").WithProvider(provider).WithExperimentProvider(experiments).WithResultPublisher(experiments)
                .WithOnExecution(contexts.Add).UseControl(x => x).TryCandidate(x => x).Build().Execute(1);
            await FeatureFlag.SwitchExperimentAsync("e3").WithProvider(provider).WithExperimentProvider(experiments).WithResultPublisher(experiments)
                .WithOnExecution(contexts.Add).UseControl(() => Task.CompletedTask).TryCandidate(() => Task.CompletedTask).Build().ExecuteAsync();
            await FeatureFlag<int>.SwitchExperimentAsync("e4").WithProvider(provider).WithExperimentProvider(experiments).WithResultPublisher(experiments)
                .WithOnExecution(contexts.Add).UseControl(() => Task.FromResult(1)).TryCandidate(() => Task.FromResult(2)).Build().ExecuteAsync();
            await FeatureFlag<int, int>.SwitchExperimentAsync("e5").WithProvider(provider).WithExperimentProvider(experiments).WithResultPublisher(experiments)
                .WithOnExecution(contexts.Add).UseControl(x => Task.FromResult(x)).TryCandidate(x => Task.FromResult(x)).Build().ExecuteAsync(1);

            Assert.Equal(new[] { "e0", "e1", "e2", "e3", "e4", "e5" }, contexts.ConvertAll(c => c.FlagName));
            Assert.All(contexts, c => Assert.Equal("running", c.Variant));
        }

        [Fact]
        public void RegistryAddsOncePerKeyAndHandsFlagsBack()
        {
            // first is keyed by its name, one. second shares that name, so TryAdd without a key
            // refuses it, while the explicit key two accepts it. GetOrAdd returns the existing
            // flag for two and ignores the factory's flag, then adds first under three.
            // Enumeration yields three pairs even though first is stored under two keys. Get
            // throws KeyNotFoundException for an absent key and InvalidCastException when the
            // stored flag is another type.
            var registry = new FlagRegistry();
            var first = FeatureFlag<int>.Switch("one").WithProvider(On).On(() => 1);
            var second = FeatureFlag<int>.Switch("one").WithProvider(On).On(() => 2);

            Assert.True(registry.TryAdd(first));
            Assert.False(registry.TryAdd(second));
            Assert.True(registry.TryAdd("two", second));
            Assert.Same(second, registry.GetOrAdd("two", () => first));
            Assert.Same(first, registry.GetOrAdd("three", () => first));
            Assert.Equal(1, registry.Get<FeatureFlag<int>>("one").Execute());
            Assert.Equal(3, new List<KeyValuePair<string, IFlag>>(registry).Count);
            Assert.Throws<KeyNotFoundException>(() => registry.Get<FeatureFlag<int>>("four"));
            Assert.Throws<InvalidCastException>(() => registry.Get<FeatureFlag>("one"));
        }

        [Fact]
        public void ProvidersAnswerAsTheirNamesSay()
        {
            // Each AlternatingFlagProvider keeps its own sequence. The bool flag gives on, off,
            // on; the variant flag cycles through the given names: x, y, x.
            var alternating = FeatureFlag<bool>.Switch("alt").WithProvider(new AlternatingFlagProvider()).Off(() => false).On(() => true);
            var variants = FeatureFlag<string>.SwitchMultiple("alt").WithProvider(new AlternatingFlagProvider(new[] { "x", "y" }))
                .AddVariant("x", () => "x").AddVariant("y", () => "y").DefaultVariant("x");

            Assert.Equal(new[] { true, false, true }, new[] { alternating.Execute(), alternating.Execute(), alternating.Execute() });
            Assert.Equal(new[] { "x", "y", "x" }, new[] { variants.Execute(), variants.Execute(), variants.Execute() });
            Assert.True(On.IsEnabled("any", UserContext.Default()));
            Assert.False(Off.IsEnabled("any", UserContext.Default()));
            // On cannot answer a numeric flag and Off cannot answer a variant flag; both throw
            // NotSupportedException.
            Assert.Throws<NotSupportedException>(() => FeatureFlag.Numeric("n").WithProvider(On).DefaultValue(1).Execute());
            Assert.Throws<NotSupportedException>(() => FeatureFlag.SwitchMultiple("v").WithProvider(Off).AddVariant("a", () => { }).DefaultVariant("a").Execute());
        }

        [Fact]
        public void OnExecutionReceivesUserContextAndOutcome()
        {
            // The email is read back through EmailAddress; the tenant id sits in Values under
            // DefaultKeys.TenantId, beside the custom plan entry.
            var user = UserContext.Builder("u1").WithEmailAddress("u1@example.com").WithTenantId("t1").WithCustom("plan", "pro").Build();
            var contexts = new List<FlagExecutionContext>();
            var flag = FeatureFlag<int>.Switch("ok").WithProvider(On).WithOnExecution(contexts.Add).On(() => 1);
            // The Off branch throws: the exception reaches the caller, and the same instance is
            // recorded in the context with IsSuccess false.
            var failing = FeatureFlag.Switch("fails").WithProvider(Off).WithOnExecution(contexts.Add)
                .Off(() => throw new InvalidOperationException("boom")).On(() => { });

            flag.Execute(user);
            // No user is passed, so the recorded context carries an anonymous user whose
            // identifier is anon.
            var thrown = Assert.Throws<InvalidOperationException>(() => failing.Execute());

            Assert.Equal("ok", contexts[0].FlagName);
            Assert.Same(user, contexts[0].UserContext);
            Assert.True(contexts[0].IsEnabled);
            Assert.True(contexts[0].IsSuccess);
            Assert.Null(contexts[0].Exception);
            Assert.Equal("u1@example.com", user.EmailAddress);
            Assert.Equal("pro", user.Values["plan"]);
            Assert.Equal("t1", user.Values[UserContext.DefaultKeys.TenantId]);
            Assert.False(contexts[1].IsEnabled);
            Assert.False(contexts[1].IsSuccess);
            Assert.Same(thrown, contexts[1].Exception);
            Assert.Equal("anon", contexts[1].UserContext.Identifier);
            Assert.True(contexts[1].UserContext.Anonymous);
        }

        [Fact]
        public void BuildersRejectIncompleteOrRepeatedSetup()
        {
            // A whitespace-only name counts as missing and throws ArgumentNullException rather
            // than ArgumentException.
            Assert.Throws<ArgumentNullException>(() => FeatureFlag.Switch(" "));
            Assert.Throws<ArgumentNullException>(() => FeatureFlag.Switch("f").WithProvider(null));
            Assert.Throws<ArgumentException>(() => FeatureFlag.Switch("f").WithProvider(On).WithProvider(Off));
            // A null branch is rejected even before any provider is set.
            Assert.Throws<ArgumentNullException>(() => FeatureFlag.Switch("f").Off(null));
            Assert.Throws<ArgumentNullException>(() => FeatureFlag.Switch("f").WithProvider(On).On(null));
            Assert.Throws<ArgumentException>(() => FeatureFlag.SwitchMultiple("v").WithProvider(On).AddVariant("a", () => { }).AddVariant("a", () => { }));
            Assert.Throws<ArgumentException>(() => FeatureFlag.SwitchMultiple("v").WithProvider(On).AddVariant("a", () => { }).DefaultVariant("b"));
            // Without WithProvider this variant chain throws ArgumentException.
            Assert.Throws<ArgumentException>(() => FeatureFlag.SwitchMultiple("v").AddVariant("a", () => { }).DefaultVariant("a"));
            // Setting the control a second time throws.
            Assert.Throws<ArgumentException>(() => FeatureFlag.SwitchExperiment("e").UseControl(() => { }).UseControl(() => { }));

            var experiments = new ControlExperiments();
            // Build requires both an experiment provider and a result publisher, and its message
            // names whichever is missing.
            var noProvider = Assert.Throws<InvalidOperationException>(() => FeatureFlag.SwitchExperiment("e").WithProvider(On)
                .UseControl(() => { }).TryCandidate(() => { }).WithResultPublisher(experiments).Build());
            var noPublisher = Assert.Throws<InvalidOperationException>(() => FeatureFlag.SwitchExperiment("e").WithProvider(On)
                .WithExperimentProvider(experiments).UseControl(() => { }).TryCandidate(() => { }).Build());
            Assert.Equal("ExperimentProvider is required", noProvider.Message);
            Assert.Equal("ResultPublisher is required", noPublisher.Message);
        }

        [Fact]
        public void UserContextRejectsReservedNullAndRepeatedValues()
        {
            // An identifier is required. WithCustom refuses reserved keys, such as the email key,
            // and null values. A tenant id may be set only once.
            Assert.Throws<ArgumentNullException>(() => UserContext.Builder(null));
            Assert.Throws<ArgumentException>(() => UserContext.Builder("u").WithCustom(UserContext.DefaultKeys.EmailAddress, "x"));
            Assert.Throws<ArgumentNullException>(() => UserContext.Builder("u").WithCustom("plan", null));
            Assert.Throws<ArgumentException>(() => UserContext.Builder("u").WithTenantId("a").WithTenantId("b"));
        }
    }
}
