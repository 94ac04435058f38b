namespace TELTANEX.VALRIBEX.Storage.Exceptions
{
	/// <summary>
	/// Exception for the NodeCollection
	/// </summary>
	public class NodeCollectionException : StorageNodeException
	{
	}
}
