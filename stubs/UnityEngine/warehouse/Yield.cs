// Stand-in for UnityEngine's coroutine yield instructions: a coroutine that yields WaitForSeconds resumes once that much scaled time has passed.
namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
}
