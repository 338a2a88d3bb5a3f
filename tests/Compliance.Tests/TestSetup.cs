using Xunit;

// The messages share static state (PINs, the logger), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
