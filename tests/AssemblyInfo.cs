// The stand-ins are reached through static registries, so tests run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
