// Test classes share the process's singletons and its environment, which some of them set while they run
// (XDG_DATA_HOME, XDG_CONFIG_HOME: where the code keeps its files here), so they run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
