using Xunit;

// The phone stand-in has one UI thread, one service registry and one settings file per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
