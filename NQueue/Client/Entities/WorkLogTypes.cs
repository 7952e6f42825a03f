/*
 * Severity codes, cast to int and stored as each work-log row's type.
 */
namespace NQueue.Client.Entities
{
	public enum WorkLogTypes
	{
		Information = 1,
		Warning = 2,
		Error = 3
	}
}
