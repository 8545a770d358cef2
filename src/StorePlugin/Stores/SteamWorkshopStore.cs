using ModuleShared;
using System.Collections.Concurrent;
using System.IO.Compression;
using File = System.IO.File;

namespace StorePlugin.Stores;

internal class SteamWorkshopStore : StoreBase
{
    public SteamWorkshopStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore) :
        base(app, tasks, datastore)
    {
    }

    public override bool Unavailable => true;
}
