namespace ForeverScout.Core;

/// <summary>
/// Writes a granted key exactly the way operator registration does.
///
/// <para><b>Order is load-bearing.</b> The key goes to durable storage
/// <i>before</i> it reaches any visible settings object, for the same reason
/// <see cref="DeviceLink"/> calls <c>OnApproved</c> before returning:
/// a key that only exists in memory is not a key the user registered.</para>
/// </summary>
public static class ContributorStore
{
    /// <param name="saveKey">
    /// Must write to durable storage <b>and read back</b>, throwing on any
    /// failure. The throw from a failed store is the whole contract:
    /// continuing and writing settings would leave a contributor id with no
    /// key to authenticate it.
    /// </param>
    /// <exception cref="Exception">Propagates whatever <paramref name="saveKey"/> throws.</exception>
    public static void Save(Contributor who, ApiClient api, Settings settings, Action<string> saveKey)
    {
        // If saveKey throws, neither api.Key nor settings have been changed yet.
        saveKey(who.Key);   // before anything that is visible or uploaded
        api.Key = who.Key;

        // Identity replacing an old contributor clears the rank cache, as
        // operator registration does — otherwise the tray shows the previous
        // account's standing until the next successful poll.
        if (!string.Equals(settings.ContributorId, who.Id, StringComparison.Ordinal))
        {
            settings.Rank = settings.Points = null;
            settings.ConfirmedTotal = settings.AcceptedTotal = null;
            settings.LastConfirmed = [];
        }

        settings.ContributorId = who.Id;
        settings.ContributorName = who.Name;
        // Settings are written to disk only after all fields are updated, so a saved file never
        // holds a new id with the old rank values.
        settings.Save();
    }
}
