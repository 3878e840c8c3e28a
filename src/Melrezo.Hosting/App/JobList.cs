/*
 * Runs the package's application with the fixed arguments "list -jv".
 */
using Melrezo.Hosting.Packages;

namespace Melrezo.Hosting
{
    public class JobList : ProcessExecution
    {
        public JobList(LocalPackage package) : base(package, "list -jv")
        {

        }
    }
}
