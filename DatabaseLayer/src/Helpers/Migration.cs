using System;
using System.Reflection;

namespace DatabaseLayer.Helpers
{
    public class Migration
    {
        /// <summary>
        /// The version of the running program, i.e. of its entry assembly.
        /// </summary>
        public static Version GetCurrenVersion()
        {
            return Assembly.GetEntryAssembly().GetName().Version;
        }
    }
}
