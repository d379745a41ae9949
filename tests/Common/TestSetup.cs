using Xunit;

// The SDK keeps process-wide state (engine, loggers, queues): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
