/*
 * Enumerates seven outcomes a device link attempt can end with.
 */
namespace ForeverScout.Core;

public enum DeviceLinkOutcome { Approved, Denied, Expired, TooManyKeys, Cancelled, BadUrl, Failed }
