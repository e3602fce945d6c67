// Stands in for MS Project's interop types (Microsoft.Office.Interop.MSProject): the UniqueID indexed property of
// Tasks. The interop Tasks declares it as its indexer (IndexerName "UniqueID"), which C# code compiled against
// a source declaration cannot call as tasks.UniqueID[uid]; this extension gives that call the same lookup.
namespace Microsoft.Office.Interop.MSProject;

/// <summary>tasks.UniqueID[uid]: the task with that unique ID, through the Tasks indexer.</summary>
public static class TasksUniqueID
{
	extension(Tasks tasks)
	{
		public UniqueIDLookup UniqueID => new UniqueIDLookup(tasks);
	}

	public readonly struct UniqueIDLookup
	{
		private readonly Tasks _tasks;

		public UniqueIDLookup(Tasks tasks) => _tasks = tasks;

		public Task this[int uid] => _tasks[uid];
	}
}
