using Xunit;

// The game classes share MonoGame's one Game, window and keyboard: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
