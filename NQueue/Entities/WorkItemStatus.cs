/*
 * Lists the eight states of a work item, numbered 1 to 8, with no member for 0;
 * WorkQueueItem.GetStatusFromInt maps integer codes onto them.
 */
namespace NQueue.Entities
{
    public enum WorkItemStatus
    {
        New = 1,
        Processing = 2,
        Completed = 3,
        Failed = 4,
        Expired = 5,
        TimedOut = 6,
        Duplicate = 7,
        Disabled = 8


    }
}
