// The engine stand-in's state (data folder, saved settings, player loop, scenes) is one per
// process, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
