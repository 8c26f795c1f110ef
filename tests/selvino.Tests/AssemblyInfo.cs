using Xunit;

// The phone, the app and its SharedApp state are one per process, as on a device.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
