// The plug-in keeps much static state (registries, readings, frames), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
