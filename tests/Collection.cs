// The stand-ins hold process-wide singletons (Root, overlays, resource groups): tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
