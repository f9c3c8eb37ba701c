using Xunit;

// The tests share the program's folders and static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
