// Test classes run one at a time: the engine's singletons are static.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
