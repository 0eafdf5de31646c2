using Xunit;

// The game and Unity are single-threaded: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
