// The mod and the stand-in host keep process-wide state (preferences, the game world, time):
// tests run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
