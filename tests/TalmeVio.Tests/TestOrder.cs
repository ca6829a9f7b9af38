// The product keeps process-wide state (ServiceProvider, the logger, the registry): tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
