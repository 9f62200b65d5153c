// The program keeps its settings in statics (the cache folder, the data host, the stand-in watch's
// folder), so the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
