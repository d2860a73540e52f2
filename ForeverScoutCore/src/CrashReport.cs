using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace ForeverScout.Core;

/// <summary>
/// Turns our own crash files into a readable report the user can file.
///
/// The first version of this wrote <c>err.ToString()</c>: the right
/// information in the wrong shape. A full <c>ApiException.ToString()</c> is
/// the exception type, the URL and the message, then the entire call stack —
/// which buries what the user needs, which is the first two or three frames.
///
/// What this adds over the raw dump:
///
///  - <b>A short signature first</b>, so a report form or a chat message leads
///    with "ApiException at GetBytesAsync < ReportAsync" instead of a wall.
///  - <b>Lambda frames named, not dropped</b>. C# gives every lambda a name
///    like <c>&lt;RunAsync&gt;b__11_2</c>; collapsing it into `RunAsync`
///    without a mark would throw away the one bit that tells you which part
///    of the method failed.
/// </summary>
public static class CrashReport
{
    /// <summary>
    /// The full report text: type, HRESULT and frames for the exception and up
    /// to three of its inner exceptions.
    /// </summary>
    public static string Describe(Exception ex, int maxFrames = 12)
    {
        var sb = new StringBuilder();

        // Some exceptions explain the real failure mode, and they are several
        // levels down the chain. For example:
        //
        //   ApiException("network")
        //     -> HttpRequestException   "An error occurred while sending..."
        //     -> SocketException(10014) "invalid number of bytes"
        //
        // Our own exception says only THAT it failed; the thing that says WHY
        // sits levels down. Printing the chain is the difference between
        // a report you can act on and one you have to reproduce.
        int depth = 0;
        // The outer exception plus at most three inner ones: depth runs 0 to 3.
        for (var e = ex; e != null && depth < 4; e = e.InnerException, depth++)
        {
            if (depth > 0) sb.Append(" | inner: ");
            sb.Append(e.GetType().Name)
              .Append(" 0x")
              .Append(e.HResult.ToString("X8", CultureInfo.InvariantCulture));

            // Each exception in the chain gets its own frame list, because inner exceptions carry
            // their own stack traces.
            var frames = Frames(e, maxFrames);
            if (frames.Count > 0)
                sb.Append(" at ").Append(string.Join(" < ", frames));
        }
        return sb.ToString();
    }

    /// <summary>
    /// The one line worth leading with, and the key for "have we seen this
    /// before", by report form or log throttling.
    /// </summary>
    public static string Signature(Exception ex)
    {
        // The outermost type + the first frame of its trace.
        var frame = Frames(ex, 1).FirstOrDefault() ?? "?";
        // The message is left out on purpose so the signature stays the same across attempts that
        // differ only in file name or status code.
        return ex.GetType().Name + "@" + frame;
    }

    /// <summary>
    /// Up to <paramref name="max"/> method names, throw site first, with
    /// compiler-generated names resolved to the enclosing method and marked
    /// "(lambda)" where one was involved. Re-throwing does not grow this list —
    /// but a `catch` that wraps does, so frame 0 may be the wrapper rather than
    /// the throw site.
    /// </summary>
    public static List<string> Frames(Exception ex, int max)
    {
        var names = new List<string>();
        StackFrame[] frames;
        // Without file info the stack trace never reads symbol files, so a report can be built
        // even when the PDBs are missing.
        try { frames = new StackTrace(ex, fNeedFileInfo: false).GetFrames(); }
        catch (Exception) { return names; } // trimmed assemblies throw here

        for (int k = 0; k < frames.Length && names.Count < max; k++)
        {
            var mb = frames[k].GetMethod();
            // A frame can have no method, for example when it is native or trimmed; it is skipped
            // instead of printed as "?".
            if (mb == null) continue;
            var t = mb.DeclaringType;
            var name = mb.Name;
            // The method name itself can mark a lambda, for example <RunAsync>b__11_2 directly on
            // a class.
            var hadLambda = name.Contains("b__", StringComparison.Ordinal);

            // Compiler-generated lambdas keep the type LAYOUT:
            //   DeviceLink.<>c.<<RunAsync>b__11_0>d.MoveNext
            // and a plain <GenericArity> strip reduces that to `<>c`, which
            // looks like a real frame in a user's report and says nothing.
            // Collapse both levels down to the enclosing method, and note
            // that we did, so the reader knows which lambda they are in
            // without us fabricating a file:line we do not have.
            while (t != null && t.DeclaringType != null && t.Name.StartsWith('<'))
            {
                hadLambda |= t.Name.Contains("b__", StringComparison.Ordinal);
                // For an async state machine the method name is only MoveNext; the real name comes
                // from the generated type, for example <<RunAsync>b__11_0>d becomes
                // <RunAsync>b__11_0.
                if (name == "MoveNext")
                {
                    // The real name is in the state machine's own name.
                    var recovered = Generated(t.Name);
                    if (recovered != null) name = recovered;
                }
                // Walks outward until the type is a real, non-generated type, so the printed type
                // name is the class a reader can find in source.
                t = t.DeclaringType;
            }

            // This runs after the type walk, so a name recovered from a state machine, for example
            // <RunAsync>b__11_0, is reduced once more to RunAsync.
            var declared = Generated(name);
            if (declared != null) name = declared;
            if (hadLambda) name += "(lambda)";

            var frame = (t?.FullName ?? "?") + "." + name;

            // Only an entry equal to the one just added is dropped, so recursion or a lambda that
            // collapses to its enclosing method appears once, and a frame that shows up again
            // later is kept.
            if (names.Count == 0 || names[^1] != frame)
                names.Add(frame);
        }
        return names;
    }

    /// <summary>
    /// The real method name out of a compiler-generated one.
    ///
    ///   <RunAsync>b__11_2 -> RunAsync
    ///   <Save>g__Tick|0_3 -> Save        (a LOCAL function is just as opaque,
    ///                                     and `Tick` in a trace means nothing)
    ///   <>c               -> null        (nothing in the name ties it to a
    ///                                     method; it has to be reached a level
    ///                                     up, via the type's declaring type)
    /// </summary>
    private static string? Generated(string s)
    {
        if (!s.StartsWith('<')) return null;
        // TrimStart removes every leading '<', so <<RunAsync>b__11_0>d gives RunAsync just as
        // <RunAsync>b__11_2 does.
        var inner = s.TrimStart('<');
        var end = inner.IndexOf('>');
        // end > 0 rejects "<>c", whose '>' comes right away, so it returns null.
        return end > 0 ? inner[..end] : null;
    }
}
