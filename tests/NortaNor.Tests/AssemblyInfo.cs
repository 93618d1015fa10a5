// The app keeps its state in statics, singletons and one LiteDB folder, so its tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
