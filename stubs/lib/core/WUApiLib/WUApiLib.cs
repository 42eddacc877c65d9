// Stands in for the Windows Update Agent COM library (WUApiLib), which is no package: only the
// members that 032 W64 calls, each passed on to the agent's COM objects on Windows
// ("Microsoft.Update.Session").
using System.Collections;

namespace WUApiLib;

public interface IUpdate
{
    string Title { get; }
}

/// <summary>
/// A list of updates, read one by one from the agent.
/// </summary>
public class UpdateCollection(dynamic com) : IEnumerable
{
    record Update(string Title) : IUpdate;

    public IEnumerator GetEnumerator()
    {
        for (int i = 0, n = (int)com.Count; i < n; i++)
            yield return new Update((string)com[i].Title);
    }
}

public class UpdateDownloader(dynamic com)
{
    public UpdateCollection? Updates => com.Updates is { } u ? new UpdateCollection(u) : null;
}

public class UpdateInstaller(dynamic com)
{
    public UpdateCollection? Updates => com.Updates is { } u ? new UpdateCollection(u) : null;
}

public class ISearchResult(dynamic com)
{
    public UpdateCollection Updates => new(com.Updates);
}

public class UpdateSearcher(dynamic com)
{
    public ISearchResult Search(string criteria) => new(com.Search(criteria));
}

public class UpdateSession
{
    readonly dynamic com = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session", true)!)!;

    public UpdateDownloader CreateUpdateDownloader() => new(com.CreateUpdateDownloader());

    public UpdateInstaller CreateUpdateInstaller() => new(com.CreateUpdateInstaller());

    public UpdateSearcher CreateUpdateSearcher() => new(com.CreateUpdateSearcher());
}
