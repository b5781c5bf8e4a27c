using Xunit;

// All tests share the one settings folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
