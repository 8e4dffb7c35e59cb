// Part of the cloud stand-in (stubs/CloudServer): registers every service's routes.
using System.Linq;
using System.Reflection;

namespace CloudServer
{
    /// <summary>
    /// Each service lives in its own file as a static class with a Register(Server) method that
    /// adds its routes; all of them are registered here.
    /// </summary>
    internal static class Services
    {
        internal static void RegisterAll(Server server)
        {
            foreach (MethodInfo register in typeof(Services).Assembly.GetTypes()
                .Where(t => t.IsAbstract && t.IsSealed && t.Namespace == "CloudServer")
                .Select(t => t.GetMethod("Register", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Server) }, null))
                .Where(m => m != null))
            {
                register.Invoke(null, new object[] { server });
            }
        }
    }
}
