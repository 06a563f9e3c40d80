using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The game classes share MonoGame's one Game, window and keyboard: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class TestStorage
{
	// Each run saves into its own empty storage: IsolatedStorage lives under XDG_DATA_HOME.
	[ModuleInitializer]
	internal static void Init()
	{
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "collect-tests-" + Guid.NewGuid().ToString("N")));
	}
}
