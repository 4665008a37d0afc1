using System;
using System.Diagnostics;
using System.Reflection;

namespace MinoTia.Tracing
{
    /// <summary>Traces entering a method when made and leaving it when disposed.</summary>
    public class FunctionTracer : IDisposable
    {
        private readonly string name;

        public FunctionTracer(MethodBase method)
        {
            this.name = method.DeclaringType.Name + "." + method.Name;
            Trace.WriteLine("Enter " + name);
        }

        public void Dispose()
        {
            Trace.WriteLine("Leave " + name);
        }
    }
}
