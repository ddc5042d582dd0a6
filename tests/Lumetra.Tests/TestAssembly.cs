using Xunit;

// Mono's Windows Forms does not bear controls being built on several threads at once (the run
// hangs or aborts now and then), so the tests that build the shell or a dialog run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
