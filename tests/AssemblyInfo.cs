// Harmony patches and the mod's statics are global to the process, so every test runs in one sequence.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
