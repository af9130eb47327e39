using System.Threading.Tasks;

namespace NationalInstruments.SystemsManagement.MinionConfigurator
{
    public static class AsyncHelpers
    {
        /// <summary>
        /// Lets a caller that cannot await, such as a constructor, start a task and leave it
        /// running.
        /// </summary>
        public static void IgnoreAwait(Task task)
        {
        }
    }
}
