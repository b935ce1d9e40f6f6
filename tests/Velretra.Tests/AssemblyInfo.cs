using Xunit;

// The tests share the user's registry key, the id file and static error and analytics hooks.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
