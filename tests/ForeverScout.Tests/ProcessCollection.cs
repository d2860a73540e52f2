namespace ForeverScout.Tests;

/// <summary>Tests that set process-wide state (app data folder, game folder, language) run one at a time.</summary>
[CollectionDefinition("Process", DisableParallelization = true)]
public class ProcessCollection { }
