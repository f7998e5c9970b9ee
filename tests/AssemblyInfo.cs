// Mono loads a type whose field is of a WPF-only type lazily; loading it from two tests at once can fail one of them.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
