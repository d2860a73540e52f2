namespace ForeverScout.Core;

/// <summary>Release kind.</summary>
public enum ReleaseKind { Client, Addon, Lite, Mac, Linux }
