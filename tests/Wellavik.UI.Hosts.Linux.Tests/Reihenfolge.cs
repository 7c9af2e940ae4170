using Xunit;

// Die Tests teilen sich Anzeige, Compositor und Sitzungsbus: einer nach dem anderen.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
