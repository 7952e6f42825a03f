/*
 * Lists the three states a job instance can be in, numbered 1 to 3;
 * JobInstance.ConvertStateIDToState maps integer codes onto these values.
 */
namespace NQueue.Entities
{
    public enum JobInstanceStates : int
    {
        Enabled=1, 
        Disabled=2,
        Paused=3
    }
}
