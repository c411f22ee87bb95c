global using Xunit;

// The code under test keeps its settings in static state (save folders, console), so test
// classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
