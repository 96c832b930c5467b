using Xunit;

// The plug-in and the stand-ins keep process-wide state (the scene, the room, the config), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
