// The printer loop, its command queue and the card reader loop are process-wide singletons.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
