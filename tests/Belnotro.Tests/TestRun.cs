using Xunit;

// The connector keeps one write scope per process (MspWriteScope's static depth), as the single-threaded add-in
// does, so the test classes that drive the stand-in run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
